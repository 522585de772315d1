using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.Views;

public partial class CharacterWizardView : UserControl
{
}
