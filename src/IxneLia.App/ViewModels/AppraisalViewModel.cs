/*
 * Backs an item-appraisal screen. The user pastes a list of items, AppraiseAsync sends it to
 * JanicePricingService and stores the returned result, and RefreshRows turns its lines into
 * formatted rows scaled by the condition percentage. Changing the pricing basis or the percentage
 * saves the preference and rebuilds the rows and totals from the result already held, without
 * querying again. Changing the market only saves the preference, so the shown figures stay tied to
 * the market of the last query until the user appraises again. Saved preferences are restored in
 * the constructor.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.Core.Config;
using IxneLia.Core.Services;

namespace IxneLia.App.ViewModels;

/// <summary>一行估价结果（名称 + 数量 + 单价 + 小计），都是已经格式化好的文本。</summary>
public sealed class AppraisalRow
{
    public string Name { get; init; } = "";
    public long Quantity { get; init; }
    public string UnitText { get; init; } = "";
    public string SubtotalText { get; init; } = "";
}

/// <summary>价格口径下拉框的一项：内部键 + 显示标签，中英对照。</summary>
public sealed record PricingOption(string Key, string Label);

/// <summary>
/// 物品估价（Janice）的 ViewModel。
///
/// 支持 EFT 配装、游戏内复制文本与中文物品名。
/// 估价是纯查询 —— 全程不改游戏里的任何东西，纯只读。
/// </summary>
public partial class AppraisalViewModel : ObservableObject
{
    private readonly ConfigService _config;
    private readonly JanicePricingService _pricingService = new();

    public AppraisalViewModel(ConfigService config)
    {
        _config = config;

        // Assigning the backing fields directly, instead of the generated properties, keeps the
        // Changed hooks at the bottom from running, so loading preferences does not save or
        // rebuild anything.
        var saved = config.Load().Appraisal;
        _selectedMarketName = JaniceMarkets.Find(saved.MarketId).Name;
        // A blank saved basis falls back to "split". A key that matches no option falls back to
        // the first option's label.
        var pricingKey = string.IsNullOrWhiteSpace(saved.Pricing) ? "split" : saved.Pricing;
        _selectedPricingLabel = PricingOptions.FirstOrDefault(o => o.Key == pricingKey)?.Label
                                ?? PricingOptions[0].Label;
        // Written with the invariant culture. Factor and SaveSettings try the current culture
        // first and then the invariant one, so this text still parses.
        _percentageText = saved.Percentage.ToString(CultureInfo.InvariantCulture);
    }

    public ObservableCollection<AppraisalRow> Rows { get; } = new();

    /// <summary>市场下拉框的候选名称（和 Janice 官方页一致）。</summary>
    public string[] MarketNames => JaniceMarkets.All.Select(m => m.Name).ToArray();

    /// <summary>价格口径下拉框的候选项，中英对照。</summary>
    public PricingOption[] PricingOptions { get; } =
    {
        new("split", "中间价（买卖中值）"),
        new("buy", "买入价（立刻脱手）"),
        new("sell", "卖出价（立刻买到）"),
    };

    /// <summary>价格口径下拉框的显示文本。</summary>
    public string[] PricingLabels => PricingOptions.Select(o => o.Label).ToArray();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAppraise))]
    private string _inputText = "";

    [ObservableProperty] private string _selectedMarketName = JaniceMarkets.All[0].Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(TotalCaption))]
    private string _selectedPricingLabel = "中间价（买卖中值）";

    /// <summary>成色折算百分比。留空或无效按 100% 算（即不折算）。</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalText))] [NotifyPropertyChangedFor(nameof(SubCaption))] private string _percentageText = "100";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAppraise))]
    [NotifyPropertyChangedFor(nameof(CanOperate))]
    private bool _isBusy;

    [ObservableProperty] private string _statusText = "粘贴物品清单后点击“估价”。支持游戏内直接复制的文本、EFT 配装与中文物品名。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyPropertyChangedFor(nameof(CanOperate))]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(TotalCaption))]
    [NotifyPropertyChangedFor(nameof(SubCaption))]
    private AppraisalResult? _result;

    /// <summary>
    /// Rows is filled after Result is set, so RefreshRows raises this notification again once the
    /// rows exist.
    /// </summary>
    public bool HasResult => Result is not null && Rows.Count > 0;

    public bool CanAppraise => !IsBusy && !string.IsNullOrWhiteSpace(InputText);

    public bool CanOperate => !IsBusy && HasResult;

    /// <summary>
    /// Pricing and Factor are computed from other properties, so changes to the label or the
    /// percentage notify this through the attributes on those fields.
    /// </summary>
    public string TotalText => Result is null ? "—" : $"{Money(Result.Total(Pricing) * Factor)} ISK";

    public string TotalCaption => Result is null
        ? "总计"
        : $"总计 · {Result.MarketName ?? "未知市场"} · {JanicePricing.Label(Pricing)}";

    public string SubCaption
    {
        get
        {
            if (Result is null) return "";
            var factor = Factor;
            var text = new StringBuilder();
            text.Append($"买入价 {Money(Result.TotalBuy * factor)} · 卖出价 {Money(Result.TotalSell * factor)}");
            if (Result.TotalVolume > 0) text.Append($" · 体积 {Result.TotalVolume.ToString("N1", CultureInfo.CurrentCulture)} m³");
            if (Result.DatasetTime is { } at) text.Append($" · 行情时间 {at.ToLocalTime():MM-dd HH:mm}");
            return text.ToString();
        }
    }

    /// <summary>
    /// The market is stored only as its display name, so the id is looked up from that name each
    /// time it is read.
    /// </summary>
    public int MarketId => JaniceMarkets.FindByName(SelectedMarketName).Id;

    public string Pricing => PricingOptions.FirstOrDefault(o => o.Label == SelectedPricingLabel)?.Key ?? "split";

    /// <summary>当前成色折算系数。解析失败或填空时退回 1（不折算），上限防误输。</summary>
    private decimal Factor
    {
        get
        {
            // Example: "85" gives 0.85. "0", a negative value, "2000" or text that cannot be
            // parsed all give 1, so the prices are left unscaled.
            if ((decimal.TryParse(PercentageText, NumberStyles.Any, CultureInfo.CurrentCulture, out var value)
                 || decimal.TryParse(PercentageText, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                && value > 0 && value <= 1000) return value / 100m;
            return 1m;
        }
    }

    [RelayCommand]
    private async Task AppraiseAsync()
    {
        // Stops a second query from starting while one is still running, even if the command is
        // invoked directly.
        if (IsBusy) return;

        var input = InputText?.Trim() ?? "";
        if (input.Length == 0)
        {
            StatusText = "请先在左侧粘贴要估价的物品清单。";
            return;
        }

        IsBusy = true;
        StatusText = "正在估价…";
        // Clears the old result and rows before the await, so stale prices are not shown while the
        // query runs.
        Result = null;
        Rows.Clear();

        try
        {
            // 直接读已保存的 API Key。
            var apiKey = _config.Load().Appraisal.ApiKey;

            // The API key is read from the saved config on every call, so a key saved elsewhere
            // takes effect without rebuilding this object.
            var result = await _pricingService.AppraiseAsync(input, MarketId, Pricing, apiKey);
            Result = result;
            RefreshRows();

            if (result.Lines.Count == 0)
                StatusText = string.IsNullOrWhiteSpace(result.Failures)
                    ? "没有识别出任何物品，请检查粘贴的内容格式。"
                    : $"没有识别出任何物品。未识别内容：{result.Failures}";
            else
                StatusText = string.IsNullOrWhiteSpace(result.Failures)
                    ? $"共 {result.Lines.Count} 项"
                    : $"共 {result.Lines.Count} 项 · 有内容未识别：{result.Failures}";
        }
        catch (JanicePricingException ex)
        {
            // Messages from the pricing service are shown as they are. Any other exception gets a
            // generic failure prefix.
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = "估价失败：" + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the buttons are enabled again either way.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyResult()
    {
        var result = Result;
        if (result is null) return;

        var factor = Factor;
        var text = new StringBuilder();
        text.AppendLine($"狐火估价 · {result.MarketName} · {JanicePricing.Label(Pricing)}");
        // The rows are tab-separated so they paste as columns. They reuse the already formatted
        // texts, which means the copy matches what is on screen.
        foreach (var row in Rows) text.AppendLine($"{row.Name}\t{row.Quantity}\t{row.UnitText}\t{row.SubtotalText}");
        // The three tabs put the total in the subtotal column.
        text.AppendLine($"合计\t\t\t{Money(result.Total(Pricing) * factor)} ISK");
        if (factor != 1m) text.AppendLine($"已按 {PercentageText}% 折算");
        if (result.ShareUrl is { Length: > 0 } url) text.AppendLine(url);

        try
        {
            // Setting the clipboard can throw while another process holds it open. The catch below
            // reports that in the status line instead of crashing.
            System.Windows.Clipboard.SetText(text.ToString());
            StatusText = "结果已复制到剪贴板。";
        }
        catch (Exception ex)
        {
            StatusText = "复制失败（剪贴板被占用？）：" + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenSharePage()
    {
        // 只打开估价结果返回的页面地址。
        var url = Result?.ShareUrl;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // UseShellExecute makes the system open the address with its default handler instead
            // of trying to run it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText = "打开页面失败：" + ex.Message;
        }
    }

    /// <summary>只保存市场 / 口径 / 百分比偏好；API Key 这里不碰。</summary>
    private bool SaveSettings()
    {
        // Loads the whole config and changes only the three preference fields, so the API key and
        // other sections are written back as they were loaded.
        var cfg = _config.Load();
        cfg.Appraisal.MarketId = MarketId;
        cfg.Appraisal.Pricing = Pricing;
        // Uses the same parsing and the same 0–1000 range as Factor. An invalid entry leaves the
        // previously saved percentage unchanged.
        if ((decimal.TryParse(PercentageText, NumberStyles.Any, CultureInfo.CurrentCulture, out var percentage)
             || decimal.TryParse(PercentageText, NumberStyles.Any, CultureInfo.InvariantCulture, out percentage))
            && percentage > 0 && percentage <= 1000)
            cfg.Appraisal.Percentage = percentage;

        return _config.Save(cfg);
    }

    /// <summary>按当前口径和百分比重新铺表格 —— 口径 / 百分比一变就调，免得重新估价。</summary>
    private void RefreshRows()
    {
        var result = Result;
        Rows.Clear();
        if (result is null) return;

        // Both the unit price and the subtotal are scaled by the same factor, so the subtotals
        // still add up to the scaled total.
        var factor = Factor;
        foreach (var line in result.Lines)
            Rows.Add(new AppraisalRow
            {
                Name = line.Name,
                Quantity = line.Quantity,
                UnitText = Money(line.UnitPrice(Pricing) * factor),
                SubtotalText = Money(line.Total(Pricing) * factor),
            });

        OnPropertyChanged(nameof(HasResult));
    }

    /// <summary>
    /// Example: 1234.5 becomes "1,234.50" under an English culture. The group and decimal
    /// separators follow the user's culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    partial void OnSelectedMarketNameChanged(string value) => SaveSettings();
    partial void OnSelectedPricingLabelChanged(string value)
    {
        SaveSettings();
        RefreshRows();
    }
    partial void OnPercentageTextChanged(string value) { SaveSettings(); RefreshRows(); }
}
