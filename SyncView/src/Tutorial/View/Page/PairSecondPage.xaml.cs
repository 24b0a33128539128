/*
 * Second of the two pairing pages. It sets the shared HowToPair title, then server steps 3–5 and
 * client steps 4–5, continuing where PairFirstPage stopped. Back returns to Root and Prev returns
 * to PairFirst, both through OnViewSwitch.
 */
using MultiLanguage;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Tutorial.View.Page
{
  /// <summary>
  /// PairSecondPage.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class PairSecondPage : UserControl, IView
  {
    public event dlg_Switch OnViewSwitch;

    public PairSecondPage()
    {
      InitializeComponent();
      this.ApplyMultiLanguage();
    }

    private void ApplyMultiLanguage()
    {
      // 제목
      this.txTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPair);
      // 본문
     
      this.txPairServDesc3.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairServDesc3);
      this.txPairServDesc4.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairServDesc4);
      this.txPairServDesc5.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairServDesc5);
      // Client numbering resumes at 4 because PairFirstPage already shows client steps 1–3.
      this.txPairClientDesc4.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairClientDesc4);
      this.txPairClientDesc5.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairClientDesc5);

      this.txServer.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Server);
      this.txClient.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Client);
    }
    /// <summary>
    /// Raises OnViewSwitch with the requested page type; with no subscriber the buttons do nothing.
    /// </summary>
    private void NotifyViewSwitch(ViewType type)
    {
      if (OnViewSwitch != null)
        OnViewSwitch(type);
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.Root);
    }

    /// <summary>
    /// Prev goes to PairFirst, while Back skips to the Root menu.
    /// </summary>
    private void BtnPrev_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.PairFirst);
    }

  }
}
