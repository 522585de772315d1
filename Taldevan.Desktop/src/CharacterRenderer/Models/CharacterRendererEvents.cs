/*
 * Plain mutable data carriers for renderer events: preview image capture progress, expression
 * playback state with its weight, and a catalog of a VRM model's expressions and blend shapes.
 * Strings start as empty strings. The list properties are get-only but initialized, so they are
 * never null, and callers fill them with Add rather than replacing them.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class PreviewImageCaptureStateEvent
{
    public string CaptureId { get; set; } = string.Empty;

    public PreviewImageCaptureState State { get; set; }

    public string OutputPath { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public sealed class ExpressionPlaybackStateEvent
{
    public string ExpressionName { get; set; } = string.Empty;

    public ExpressionPlaybackState State { get; set; }

    public float Weight { get; set; }

    public string Message { get; set; } = string.Empty;
}

public sealed class VrmExpressionCatalogEvent
{
    public string TransferId { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public List<VrmExpressionInfo> Expressions { get; } = [];

    public List<VrmBlendShapeInfo> BlendShapes { get; } = [];
}

public sealed class VrmExpressionInfo
{
    public string Name { get; set; } = string.Empty;

    public string Preset { get; set; } = string.Empty;

    public bool IsCustom { get; set; }

    public bool IsBinary { get; set; }

    public ExpressionOverrideMode OverrideBlink { get; set; }

    /// <summary>
    /// Each binding gives a blend shape's relative path, name and index along with a weight, the
    /// same identifying fields that VrmBlendShapeInfo carries.
    /// </summary>
    public List<VrmExpressionBlendShapeBinding> BlendShapeBindings { get; } = [];
}

public sealed class VrmExpressionBlendShapeBinding
{
    public string RelativePath { get; set; } = string.Empty;

    public string BlendShapeName { get; set; } = string.Empty;

    public int Index { get; set; }

    public float Weight { get; set; }
}

public sealed class VrmBlendShapeInfo
{
    public string RelativePath { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int Index { get; set; }

    /// <summary>
    /// Starts empty, so a blend shape with no alternative names has an empty list rather than null.
    /// </summary>
    public List<string> Aliases { get; } = [];
}
