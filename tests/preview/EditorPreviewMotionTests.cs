/*
 * Checks that the editor preview's model-context request can still reach a stored character's
 * catalog waiting motion when the character's VRM file sits in a separate cache folder. The test
 * writes a one-byte motion file under the character folder. It builds a profile whose motion map
 * points at that file by a relative catalog path and opens the editor with it. It then calls the
 * private request builder by reflection and resolves the request's single assignment against the
 * directory the request carries.
 */
using System.Reflection;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Tests.Session;

namespace Taldevan.Tests.Preview;

[Collection("session")]
public sealed class EditorPreviewMotionTests
{
    [Fact]
    public async Task PreviewOfAStoredCharacter_FindsItsWaitingMotion_WhenItsVrmLiesInTheModelCache()
    {
        // The harness is disposed asynchronously when the test ends; its Home folder is the root
        // for both the character folder and the VRM cache folder.
        await using var harness = new SessionHarness();
        var viewModel = harness.CreateViewModel();
        var folder = Path.Combine(harness.Home, "characters", "c1");
        var motion = Path.Combine(folder, "motions", "standing", "base", "waiting", "m1.vrma");
        Directory.CreateDirectory(Path.GetDirectoryName(motion)!);
        File.WriteAllBytes(motion, [0]);
        var vrm = Path.Combine(harness.Home, "vrm-cache", "aoi.vrm");
        var profile = new CharacterProfile(7, "c1", "Aoi", null, null, vrm, "prompt.txt", CharacterLlmSettings.Default,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)
        {
            DirectoryPath = folder,
            MotionMap = new CharacterMotionMap(CharacterMotionMap.CurrentSchemaVersion,
                [new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.Base,
                    new MotionAssetRef("catalog", Path: "motions/standing/base/waiting/m1.vrma", MotionId: Guid.NewGuid()))]),
        };
        viewModel.CharacterAuthoring.BeginEditor(CharacterEditorDraftView.FromProfile(profile, LightingSettings.Default));

        // The builder is non-public and found by name with instance binding flags; if it were
        // renamed or made static, GetMethod would return null and the Invoke call would fail.
        var request = (RendererModelContextPublishRequest)typeof(CharacterEditorDetailsViewModel)
            .GetMethod("CreatePreviewModelContextRequest", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(viewModel.CharacterEditor, [
                new RendererOwnerLease(CharacterRendererTarget.Preview, new RendererOwnerLeaseGeneration(1)),
                vrm,
                RendererModelContextPublishCause.ContinueCurrent])!;
        var source = request.MotionSource;

        // The expected value is the full path of the file written above, so this ties
        // source.DirectoryPath to the character folder rather than to the VRM's cache folder.
        Assert.Equal(motion, new MotionAssetCatalog().Resolve(Assert.Single(source.Assignments).Asset, source.DirectoryPath).Path);
    }
}
