/*
 * Backs one row of the blend shape options, with identity and label fixed at construction and a
 * bound flag that drives the row's action text and icon. Callers change the flag only through
 * SetIsBoundToSelectedExpression. Each real change also notifies ActionText and ActionSymbol so
 * bound views refresh.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;

public sealed class CharacterExpressionBlendShapeOptionView : ObservableObject
{
    private bool _isBoundToSelectedExpression;

    public CharacterExpressionBlendShapeOptionView(string relativePath, int index, string name, string displayName)
    {
        RelativePath = relativePath;
        Index = index;
        Name = name;
        DisplayName = displayName;
    }

    public string RelativePath { get; }

    public int Index { get; }

    public string Name { get; }

    public string DisplayName { get; }

    public bool IsBoundToSelectedExpression
    {
        get => _isBoundToSelectedExpression;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on real changes.
            if (SetProperty(ref _isBoundToSelectedExpression, value))
            {
                OnPropertyChanged(nameof(ActionText));
                OnPropertyChanged(nameof(ActionSymbol));
            }
        }
    }

    public string ActionText => IsBoundToSelectedExpression ? "追加済み" : "追加";

    public FluentIcons.Common.Symbol ActionSymbol => IsBoundToSelectedExpression
        ? FluentIcons.Common.Symbol.Checkmark
        : FluentIcons.Common.Symbol.Add;

    public void SetIsBoundToSelectedExpression(bool value)
    {
        IsBoundToSelectedExpression = value;
    }
}
