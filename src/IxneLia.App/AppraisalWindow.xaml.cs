/*
 * Window shell for appraisal that only binds an AppraisalViewModel built over the given
 * ConfigService.
 */
using System.Windows;
using IxneLia.App.ViewModels;
using IxneLia.Core.Config;

namespace IxneLia.App;

/// <summary>估价台：粘贴物品清单，经 Janice 估价。</summary>
public partial class AppraisalWindow : Window
{
    public AppraisalWindow(ConfigService config)
    {
        InitializeComponent();
        DataContext = new AppraisalViewModel(config);
    }
}
