using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.WorkChat.Models;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    public WorkChatView()
    {
        InitializeComponent();
        // Drops anywhere in the chat area are routed to the composer handlers, not just on the
        // composer itself.
        DragDrop.SetAllowDrop(this, true);
        // handledEventsToo lets drops reach this view even when the composer's inner controls
        // already marked them handled.
        AddHandler(DragDrop.DropEvent, OnComposerDrop, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DragOverEvent, OnComposerDragOver, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
