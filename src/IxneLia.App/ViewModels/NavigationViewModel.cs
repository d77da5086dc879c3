/*
 * Backs the quick-navigation window. At construction, the corp and tool link lists come from a
 * cached or built-in NavLinkSet. RefreshAsync replaces them with a fetched set and saves that set
 * to cache. Identity fields and role links are rebuilt from the current auth session whenever a
 * set is applied or SyncIdentity is called. The Open command launches only absolute http or https
 * URLs through the shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.Core.Auth;
using IxneLia.Core.Config;
using IxneLia.Core.Navigation;

namespace IxneLia.App.ViewModels;

/// <summary>
/// 快捷导航的视图模型：登录态身份 + 缓存/内置/官网清单双源。
/// </summary>
public partial class NavigationViewModel : ObservableObject
{
    private readonly NavLinkService _service;
    private readonly IAuthService _auth;

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string _identityName = "未登录";

    [ObservableProperty]
    private string _identityDetail = "登录狐火后可直达「我的」档案页";

    [ObservableProperty]
    private string _identityInitial = "?";

    [ObservableProperty]
    private string _sourceText = "内置清单（离线）";

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// Also notifies CanRefresh, which is computed from this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefresh))]
    private bool _isRefreshing;

    [ObservableProperty]
    private bool _showRoleFallback;

    /// <summary>身份域专属链接（军团成员 / 狐火核心 / 联盟合作方）。</summary>
    public ObservableCollection<NavLink> RoleLinks { get; } = new();

    public ObservableCollection<NavLink> CorpLinks { get; } = new();

    public ObservableCollection<NavLink> ToolLinks { get; } = new();

    /// <summary>可刷新条件由 <see cref="IsRefreshing"/> 驱动，支持命令按钮正确禁用。</summary>
    public bool CanRefresh => !IsRefreshing;

    public NavigationViewModel(ConfigService config, IAuthService auth)
    {
        _service = new NavLinkService(config);
        _auth = auth;

        // 打开即用清单：优先已缓存的权威清单，否则内置（命令计算均离线）。
        ApplySet(_service.LoadCachedOrBuiltIn());
    }

    public bool IsCacheFresh => _service.IsCacheFresh();

    /// <summary>从官网拉取指挥官权威清单；失败则回落兜底，不影响当前显示。</summary>
    public async Task RefreshAsync()
    {
        // Prevents overlapping fetches while one is still awaited.
        if (IsRefreshing)
        {
            return;
        }

        IsRefreshing = true;
        StatusText = "正在从军团官网获取最新清单…";
        try
        {
            NavLinkSet? remote = await _service.FetchAsync();
            // A null fetch leaves the current lists untouched, and the message names the source
            // still shown.
            if (remote == null)
            {
                StatusText = $"未能获取官网清单（网络或官网改版），当前显示{SourceText}。";
                return;
            }

            // The set is saved before it is applied, so the next construction loads it from cache.
            _service.SaveCache(remote);
            ApplySet(remote);
            // UpdatedAt is converted to local time and shown as month-day hour:minute.
            StatusText = $"清单已更新 · {remote.UpdatedAt.ToLocalTime():MM-dd HH:mm}";
        }
        catch (Exception ex)
        {
            StatusText = "刷新失败：" + ex.Message;
        }
        finally
        {
            // Cleared on every outcome so refreshing can start again.
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private void Open(NavLink? link)
    {
        // Null links and URLs that fail IsSafeUrl are ignored without any message.
        if (link == null || !IsSafeUrl(link.Url))
        {
            return;
        }

        try
        {
            // Shell execution hands the URL to the system's default handler instead of treating it
            // as an executable path.
            Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true });
            StatusText = "已打开：" + link.Title;
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开链接失败：" + ex.Message, "狐火 FOXFIRE");
        }
    }

    /// <summary>从当前会话重算身份（登录态可能在启动校验后变更）。</summary>
    public void SyncIdentity()
    {
        ApplyIdentity();
    }

    private void ApplySet(NavLinkSet set)
    {
        // The collections are cleared and refilled in place, so bound views keep the same
        // instances.
        CorpLinks.Clear();
        foreach (NavLink link in set.Corp)
        {
            CorpLinks.Add(link);
        }

        ToolLinks.Clear();
        foreach (NavLink link in set.Tools)
        {
            ToolLinks.Add(link);
        }

        SourceText = set.SourceText;
        ApplyIdentity();
    }

    private void ApplyIdentity()
    {
        AuthSession? session = _auth.CurrentSession;
        IsLoggedIn = session != null;

        // Cleared first, so the logged-out branch leaves no role links from an earlier session.
        RoleLinks.Clear();

        if (session == null)
        {
            IdentityName = "未登录";
            IdentityDetail = "登录狐火后可直达「我的」档案页";
            IdentityInitial = "?";
            ShowRoleFallback = true;
            return;
        }

        long? characterId = session.CharacterId;
        long? corpId = session.CorporationId;

        IdentityName = string.IsNullOrWhiteSpace(session.CharacterName) ? "已登录" : session.CharacterName;
        // Uses the first character of the name, uppercased invariantly.
        IdentityInitial = IdentityName.Length > 0 ? IdentityName.Substring(0, 1).ToUpperInvariant() : "?";

        var parts = new List<string>();
        if (corpId.HasValue)
        {
            parts.Add($"军团 ID {corpId.Value}");
        }

        if (characterId.HasValue)
        {
            parts.Add($"角色 ID {characterId.Value}");
        }

        // The validity part is added only before expiry. The ceiling rounds partial days up, so
        // 1.2 days left shows 2 and 0.1 shows 1.
        if (session.ExpiresAt > DateTime.UtcNow)
        {
            int days = (int)Math.Ceiling((session.ExpiresAt - DateTime.UtcNow).TotalDays);
            parts.Add($"登录态有效 {days} 天");
        }

        // With no IDs and an expired session, the detail falls back to a "could not resolve
        // identity" text.
        IdentityDetail = parts.Count > 0 ? string.Join(" · ", parts) : "未能解出身份信息";

        foreach (NavLink link in NavigationCatalog.ResolveRoleLinks(characterId, corpId))
        {
            RoleLinks.Add(link);
        }

        // The fallback hint shows when the catalog returns no links for these IDs.
        ShowRoleFallback = RoleLinks.Count == 0;
    }

    private static bool IsSafeUrl(string url)
    {
        // Relative URLs and other schemes, such as file or mailto, fail this check.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
