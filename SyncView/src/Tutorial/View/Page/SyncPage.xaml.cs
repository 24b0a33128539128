using MultiLanguage;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Tutorial.View.Page
{
  /// <summary>
  /// SyncPage.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class SyncPage : UserControl, IView
  {
    /// <summary>
    /// Raised with the target page type, and the subscriber decides what to show.
    /// </summary>
    public event dlg_Switch OnViewSwitch;

    public SyncPage()
    {
      InitializeComponent();
      this.ApplyMultiLanguage();
    }

    /// <summary>
    /// The title reuses the HowToSync caption of the root menu's button. The three notes
    /// carry their own "- " in the text.
    /// </summary>
    private void ApplyMultiLanguage()
    {
      // 제목
      this.txTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSync);
      // 본문
      this.txSyncDesc.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSyncDesc);
      this.txSyncComment.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSyncComment);
      this.txSyncComment1.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSyncComment1);
      this.txSyncComment2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSyncComment2);
      this.txSyncComment3.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSyncComment3);
    }
    private void NotifyViewSwitch(ViewType type)
    {
      if (OnViewSwitch != null)
        OnViewSwitch(type);
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
      // Back returns to the root menu.
      this.NotifyViewSwitch(ViewType.Root);
    }
  }
}
