/*
 * Settings window shell that binds a SettingsViewModel built from the given UpdateService and
 * ConfigService.
 */
using System.Windows;
using IxneLia.App.Services;
using IxneLia.App.ViewModels;
using IxneLia.Core.Config;

namespace IxneLia.App;

/// <summary>设置：版本与更新、关闭行为、Janice API Key。</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(UpdateService update, ConfigService config)
    {
        InitializeComponent();
        DataContext = new SettingsViewModel(update, config);
    }
}
