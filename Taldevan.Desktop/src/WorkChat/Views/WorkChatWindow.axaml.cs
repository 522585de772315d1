/*
 * Turns ordinary close requests into hiding the window and raising HiddenByUser, so the same
 * window can be shown again; only CloseForShutdown lets a close go through. One setting controls
 * both the taskbar entry and whether the window hides when the app is deactivated, and it is
 * applied again once the window has opened.
 */
using System;
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatWindow : Window
{
    /// <summary>
    /// Set only by CloseForShutdown; while false, OnClosing cancels every close request.
    /// </summary>
    private bool _allowClose;
    private bool _keepVisibleWhenInactive = true;

    public WorkChatWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        ApplyStayVisibleBehavior();
    }

    public event EventHandler? HiddenByUser;

    public void SetKeepVisibleWhenInactive(bool keepVisible)
    {
        _keepVisibleWhenInactive = keepVisible;
        ApplyStayVisibleBehavior();
    }

    /// <summary>
    /// Closes WorkChat for application shutdown. Normal close requests, including
    /// the title-bar close button and OS/window-manager close requests, are converted to Hide().
    /// </summary>
    public void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            HiddenByUser?.Invoke(this, EventArgs.Empty);
            return;
        }

        base.OnClosing(e);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        ApplyStayVisibleBehavior();
    }

    private void ApplyStayVisibleBehavior()
    {
        // With the setting true, the window stays in the taskbar and does not hide on
        // deactivation; with it false, both are reversed.
        ShowInTaskbar = _keepVisibleWhenInactive;
        Shell.WindowOrchestration.Services.MacWindowInputInterop.SetHidesOnDeactivate(
            TryGetPlatformHandle(),
            !_keepVisibleWhenInactive);
    }
}
