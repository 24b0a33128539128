/*
 * First of the two pairing pages. It sets the translated title, the server steps 1–2 and client
 * steps 1–3, plus the server and client column labels. Back requests the Root page and Next
 * requests PairSecond, both through OnViewSwitch.
 */
using MultiLanguage;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Tutorial.View.Page
{
  /// <summary>
  /// PairFirstPage.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class PairFirstPage : UserControl, IView
  {
    public event dlg_Switch OnViewSwitch;

    public PairFirstPage()
    {
      InitializeComponent();
      this.ApplyMultiLanguage();
    }

    private void ApplyMultiLanguage()
    {
      // 제목
      this.txTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPair);
      // 본문

      this.txPairServDesc1.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairServDesc1);
      this.txPairServDesc2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairServDesc2);
      this.txPairClientDesc1.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairClientDesc1);
      this.txPairClientDesc2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairClientDesc2);
      this.txPairClientDesc3.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPairClientDesc3);

      // The same Server and Client keys appear on PairSecondPage, so the column headings match
      // across both steps.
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
    /// Moves forward to the second pairing page, whose Prev button returns here.
    /// </summary>
    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.PairSecond);
    }
  }
}
