using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Buffers;
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentIcons.Common;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

/// <summary>
/// 角色编辑详情查看模型，定义角色编辑页面的导航、生命周期与尾部动作命令。
/// </summary>
public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 获取或设置是否显示外部创作写入中断遮罩。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionLibraryPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetSaveDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsVrmModelPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterCardImageDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isExternalAuthoringInterruptionOpen;

    /// <summary>
    /// 获取或设置角色卡编辑表单标签当前选中的区域。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterProfileTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterAppearanceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterExpressionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterMotionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterVoiceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterIntegrationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTestPaneVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterLivePreviewPaneVisible))]
    private CharacterEditorTab _selectedCharacterEditorTab = CharacterEditorTab.Profile;

    /// <summary>
    /// 获取或设置是否显示摸摸命中区域校准指引。
    /// </summary>
    [ObservableProperty]
    private bool _isPettingCalibrationGuideVisible;

    /// <summary>
    /// 获取或设置当前 VRM 真实预览是否由编辑器或角色卡图片测试打开。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewActive;

    /// <summary>
    /// 获取或设置预览渲染和 VRM 渲染资源是否在本轮页面激活中已经创建或恢复。
    /// 该状态只依赖于页面会话，不应从左侧标签选中态推导。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewPresentationPrepared;

    /// <summary>
    /// 获取或设置角色编辑页面本轮会话中预览内容是否已经可见。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    [NotifyCanExecuteChangedFor(nameof(OpenGroundingCalibrationCommand))]
    private bool _isPreviewPresentationReady;

    /// <summary>
    /// 获取或设置 GPU、WebGL 或渲染资源失败后是否允许执行一次跨会话预览重试。
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCharacterEditorPreviewCommand))]
    private bool _isPreviewRetryAvailable;

    /// <summary>
    /// 获取或设置预览控件应请求加载的 VRM 文件绝对路径。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    private string? _previewVrmPath;

    /// <summary>
    /// 获取或设置落地校准状态。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpen))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpening))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationActive))]
    [NotifyPropertyChangedFor(nameof(CanUseGroundingCalibrationControls))]
    [NotifyPropertyChangedFor(nameof(CanApplyGroundingCalibration))]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterEditorOuterActions))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private GroundingCalibrationState _groundingCalibrationState = GroundingCalibrationState.Closed;

    /// <summary>
    /// 获取或设置当前校准绑定的指标槽位。
    /// </summary>
    [ObservableProperty]
    private CharacterMotionSlotView? _groundingCalibrationTarget;

    /// <summary>
    /// 获取或设置当前工作副本的垂直偏移米数。
    /// </summary>
    [ObservableProperty]
    private double _groundingCalibrationWorkingOffsetMeters;

    /// <summary>
    /// 获取或设置当前输入控件文本；只有解析和范围校验都通过后才允许应用。
    /// </summary>
    [ObservableProperty]
    private string _groundingCalibrationWorkingOffsetText = "0.000";

    /// <summary>
    /// 获取或设置当前输入值是否可以写入工作副本。
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroundingCalibrationCommand))]
    [NotifyPropertyChangedFor(nameof(CanApplyGroundingCalibration))]
    private bool _isGroundingCalibrationWorkingOffsetValid = true;

    /// <summary>
    /// 获取或设置校准面板内的紧凑反馈文本；长状态仍通过疑问提示展示。
    /// </summary>
    [ObservableProperty]
    private string _groundingCalibrationStatusText = Taldevan.Desktop.I18n.AppText.CharacterEditorPage.GroundingCalibrationOpenableFeedback();

    /// <summary>
    /// 获取或设置预览工作状态的本地化状态文本。
    /// </summary>
    [ObservableProperty]
    private string _previewStatusText = Taldevan.Desktop.I18n.AppText.CharacterEditorPage.PreviewInitializingMessage();

    /// <summary>
    /// 获取或设置当前选中的本地化运动状态标签。
    /// </summary>
    [ObservableProperty]
    private string _selectedPreviewMotionState = Taldevan.Desktop.I18n.AppText.CharacterEditorModels.OtherLabel();

    /// <summary>
    /// 获取或设置运动状态回放进度的本地化文本。
    /// </summary>
    [ObservableProperty]
    private string _motionPlaybackText = Taldevan.Desktop.I18n.AppText.CharacterEditorPage.MotionPlaybackInitialText();

    /// <summary>
    /// 获取或设置运动状态回放进度的百分比值。
    /// </summary>
    [ObservableProperty]
    private double _motionPlaybackPercent;
}
