// Stand-in for the web frontend's pages that the program opens in the browser (account profile,
// pricing, forum, download, marketplace and a marketplace product): one plain page each, filled
// from the stand-in's own data.
using System.Net;

namespace Taldevan.Stubs.Backend;

public static class FrontendPages
{
    public static void MapFrontendPages(this WebApplication app)
    {
        app.MapGet("account/profile", (StubStore store) =>
            Page("プロフィール", $"アカウント: {StubAccount.Local(store).DisplayName} ({StubAccount.Local(store).Email})"));
        app.MapGet("pricing", (StubStore store) =>
        {
            var plan = BillingEndpoints.CurrentPlan(store);
            return Page("料金", $"{plan.DisplayName}: 月額 {plan.MonthlyAmount} {plan.Currency}。このスタンドインでは決済できません。");
        });
        app.MapGet("forum", () => Page("フォーラム", "このスタンドインにはフォーラムの投稿はありません。"));
        app.MapGet("download", () => Page("ダウンロード", "このスタンドインが配る版はありません。"));
        app.MapGet("marketplace", () => Page("マーケットプレイス", "マーケットプレイスの商品はアプリのライブラリから開けます。"));
        app.MapGet("marketplace/products/{slug}", (string slug) => Page($"商品 {slug}", $"商品ページ: {slug}"));
    }

    private static IResult Page(string title, string text)
        => Results.Content(
            $"<!DOCTYPE html><html lang=\"ja\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>"
            + $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
            "text/html; charset=utf-8");
}
