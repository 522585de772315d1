/*
 * Gives the outcome of a character deletion request from the library.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Library.Services;

namespace Taldevan.Desktop.Features.Characters.Library.ViewModels;

/// <summary>
/// Canceled has its own member apart from Failed and Interrupted, so callers can branch on
/// cancellation separately from the two failure cases.
/// </summary>
public enum CharacterDeleteResult
{
    Canceled,
    Success,
    Failed,
    Interrupted,
}
