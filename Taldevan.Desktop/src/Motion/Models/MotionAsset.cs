/*
 * A motion file record. Source defaults to "character" and Format to "vrma".
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionAsset(
    string MotionId,
    string DisplayName,
    string Path,
    string Source = "character",
    string Format = "vrma");
