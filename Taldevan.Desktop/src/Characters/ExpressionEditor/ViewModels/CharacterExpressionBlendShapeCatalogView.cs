/*
 * Builds lookups over a model's blend shapes so expression bindings can be matched, normalized and
 * labelled. The constructor fills two tables once. The first is keyed by path and index, including
 * each alias path, and Canonicalize uses it to move a binding onto the blend shape's primary path
 * and name. The second counts how often each name and index pair occurs, and GetDisplayName uses
 * it to decide whether a label needs its path. CreateOptions and both CreateBindingEditorView
 * overloads label items through GetDisplayName, so options and editor rows read the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;

public sealed class CharacterExpressionBlendShapeCatalogView
{
    /// <summary>
    /// Joins key parts; without it, path "A1" with index 2 and path "A" with index 12 would both
    /// become "A12".
    /// </summary>
    private const char KeySeparator = '\u001F';
    private readonly VrmBlendShapeInfo[] _blendShapes;
    /// <summary>
    /// Keyed ordinally, so path lookups are case-sensitive; when two entries produce the same key,
    /// the first one indexed keeps it.
    /// </summary>
    private readonly Dictionary<string, VrmBlendShapeInfo> _targetsByPathAndIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive, so "Blink" and "blink" at the same index are counted together when
    /// deciding whether labels need a path.
    /// </summary>
    private readonly Dictionary<string, int> _nameIndexCounts = new(StringComparer.OrdinalIgnoreCase);

    public CharacterExpressionBlendShapeCatalogView(IEnumerable<VrmBlendShapeInfo> blendShapes)
    {
        _blendShapes = blendShapes.ToArray();
        foreach (var item in _blendShapes)
        {
            IndexTarget(item.RelativePath, item.Index, item);
            foreach (var alias in item.Aliases)
            {
                IndexTarget(alias, item.Index, item);
            }
        }

        foreach (var group in _blendShapes.GroupBy(item => BuildNameIndexKey(item.Name, item.Index), StringComparer.OrdinalIgnoreCase))
        {
            _nameIndexCounts[group.Key] = group.Count();
        }
    }

    /// <summary>
    /// Sorts by path, then index, then name, so shapes from one mesh stay together in index order.
    /// </summary>
    public IEnumerable<CharacterExpressionBlendShapeOptionView> CreateOptions()
    {
        return _blendShapes
            .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Index)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(item => new CharacterExpressionBlendShapeOptionView(
                item.RelativePath,
                item.Index,
                item.Name,
                GetDisplayName(item.RelativePath, item.Index, item.Name)));
    }

    public CharacterExpressionDefinition Canonicalize(CharacterExpressionDefinition expression)
    {
        // Each binding is rewritten to its primary path before grouping, so an alias binding and a
        // primary binding for the same shape collapse into one; the first in the original order
        // wins and keeps its weight.
        var blendShapeBindings = expression.BlendShapeBindings
            .Select(Canonicalize)
            .GroupBy(binding => BuildPathIndexKey(binding.RelativePath, binding.Index), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        return new CharacterExpressionDefinition(
            expression.Preset,
            expression.CustomName,
            expression.OverrideBlink,
            blendShapeBindings,
            expression.MotionCue);
    }

    public CharacterExpressionBlendShapeBinding Canonicalize(CharacterExpressionBlendShapeBinding binding)
    {
        // A binding whose path and index are not in the table is returned unchanged, so unknown
        // targets survive canonicalization.
        if (!_targetsByPathAndIndex.TryGetValue(BuildPathIndexKey(binding.RelativePath, binding.Index), out var blendShape))
        {
            return binding;
        }

        return new CharacterExpressionBlendShapeBinding(
            blendShape.RelativePath,
            blendShape.Index,
            string.IsNullOrWhiteSpace(blendShape.Name) ? binding.BlendShapeName : blendShape.Name,
            binding.Weight);
    }

    public CharacterExpressionBindingEditorView CreateBindingEditorView(
        VrmExpressionBlendShapeBinding binding,
        Action changed)
    {
        // Converts to the editor's binding type so both overloads go through the same
        // canonicalization and labelling.
        var canonicalBinding = Canonicalize(new CharacterExpressionBlendShapeBinding(
            binding.RelativePath,
            binding.Index,
            binding.BlendShapeName,
            binding.Weight));
        return CreateBindingEditorView(canonicalBinding, changed);
    }

    public CharacterExpressionBindingEditorView CreateBindingEditorView(
        CharacterExpressionBlendShapeBinding binding,
        Action changed)
    {
        var canonicalBinding = Canonicalize(binding);
        return new CharacterExpressionBindingEditorView(
            canonicalBinding.RelativePath,
            canonicalBinding.Index,
            canonicalBinding.BlendShapeName,
            canonicalBinding.Weight,
            changed,
            GetDisplayName(canonicalBinding.RelativePath, canonicalBinding.Index, canonicalBinding.BlendShapeName));
    }

    public string GetDisplayName(string relativePath, int index, string name)
    {
        // Example: name "Blink" at index 3 gives "Blink [3]". If two meshes each have "Blink" at
        // 3, the one at path "Face" becomes "Face/Blink [3]".
        var fallback = $"{name} [{index}]";
        if (!_nameIndexCounts.TryGetValue(BuildNameIndexKey(name, index), out var nameIndexCount)
            || nameIndexCount <= 1)
        {
            return fallback;
        }

        return string.IsNullOrWhiteSpace(relativePath) ? fallback : $"{relativePath}/{fallback}";
    }

    private void IndexTarget(string relativePath, int index, VrmBlendShapeInfo blendShape)
    {
        // Blank paths and aliases are not indexed, so bindings with such paths never match in
        // Canonicalize.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        var key = BuildPathIndexKey(relativePath, index);
        if (!_targetsByPathAndIndex.ContainsKey(key))
        {
            _targetsByPathAndIndex.Add(key, blendShape);
        }
    }

    private static string BuildPathIndexKey(string relativePath, int index)
    {
        return $"{relativePath}{KeySeparator}{index}";
    }

    private static string BuildNameIndexKey(string name, int index)
    {
        return $"{name}{KeySeparator}{index}";
    }
}
