/*
 * Does for the character wizard what the editor preview test does for the editor. It builds a
 * wizard model-context request from a saved profile whose VRM lies in a cache folder and checks
 * that the request's motion source resolves the catalog waiting motion to the file under the
 * character folder. No session harness is needed, because the request builder is a private static
 * method that takes the draft directly.
 */
using System.Reflection;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Preview;

public sealed class WizardPreviewMotionTests
{
    [Fact]
    public void PreviewOfASavedCharacter_FindsItsWaitingMotion_WhenItsVrmLiesInTheModelCache()
    {
        // A fresh temporary subdirectory per run keeps the written motion file apart from other
        // tests' files.
        var home = Directory.CreateTempSubdirectory().FullName;
        var folder = Path.Combine(home, "characters", "c1");
        var motion = Path.Combine(folder, "motions", "standing", "base", "waiting", "m1.vrma");
        Directory.CreateDirectory(Path.GetDirectoryName(motion)!);
        File.WriteAllBytes(motion, [0]);
        var vrm = Path.Combine(home, "vrm-cache", "kou.vrm");
        var profile = new CharacterProfile(7, "c1", "Kou", null, null, vrm, "prompt.txt", CharacterLlmSettings.Default,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)
        {
            DirectoryPath = folder,
            MotionMap = new CharacterMotionMap(CharacterMotionMap.CurrentSchemaVersion,
                [new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.Base,
                    new MotionAssetRef("catalog", Path: "motions/standing/base/waiting/m1.vrma", MotionId: Guid.NewGuid()))]),
        };

        // The builder is private and static, so it is looked up with BindingFlags.Static and
        // invoked with a null target; the argument order is lease, draft, VRM path and publish
        // cause.
        var request = (RendererModelContextPublishRequest)typeof(CharacterWizardViewModel)
            .GetMethod("CreateWizardModelContextRequest", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [
                new RendererOwnerLease(CharacterRendererTarget.Wizard, new RendererOwnerLeaseGeneration(1)),
                CharacterEditorDraftView.FromProfile(profile, LightingSettings.Default),
                vrm,
                RendererModelContextPublishCause.ContinueCurrent])!;
        var source = request.MotionSource;

        // The single assignment must resolve, against the source's own directory, to the exact
        // one-byte file written above.
        Assert.Equal(motion, new MotionAssetCatalog().Resolve(Assert.Single(source.Assignments).Asset, source.DirectoryPath).Path);
    }
}
