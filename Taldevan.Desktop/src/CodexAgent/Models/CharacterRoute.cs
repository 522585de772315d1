namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>橘たらの返答と、それに紐づく仕事範囲の判断を保持する。</summary>
/// <param name="SpokenText">画面表示および音声再生に使う返答本文。</param>
/// <param name="ShouldStartWork">ローカル作業スレッドへ依頼を渡すか。</param>
/// <param name="WorkPrompt">作業スレッドへ渡す必要な前提を保った依頼文。</param>
/// <param name="Title">橘たらが整理した依頼の短い表題。</param>
/// <param name="ShouldPassImagesToWork">既添付の画像をこの仕事で使う場合にtrue。</param>
public sealed record CharacterRoute(
    string SpokenText,
    bool ShouldStartWork,
    string WorkPrompt,
    string Title,
    bool ShouldPassImagesToWork = false);
