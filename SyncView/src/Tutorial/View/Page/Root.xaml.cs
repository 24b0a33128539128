/*
 * Root menu of the tutorial. It labels four buttons with translated text and maps each click to a
 * ViewType raised through OnViewSwitch, so the subscriber decides which page appears.
 */
using MultiLanguage;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Tutorial.View.Page
{
  /// <summary>
  /// Root.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class Root : UserControl, IView
  {
    public event dlg_Switch OnViewSwitch;

    public Root()
    {
      InitializeComponent();
      this.ApplyMultiLanguage();
    }

    private void ApplyMultiLanguage()
    {
      // The intro and pairing labels use the same keys as those pages' titles, so a button reads
      // the same as the page it opens.
      BtnIntro.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.WhatIsSmartSync);
      BtnPair.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToPair);
      BtnSync.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToSync);
      BtnWakeOnLAN.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.HowToWOL);
    }
    private void NotifyViewSwitch(ViewType type)
    {
      if (OnViewSwitch != null)
        OnViewSwitch(type);
    }

    private void BtnIntro_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.Intro);
    }

    private void BtnSync_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.Sync);
    }

    private void BtnPair_Click(object sender, RoutedEventArgs e)
    {
      // Pairing always starts at its first step.
      this.NotifyViewSwitch(ViewType.PairFirst);
    }

    private void BtnWakeOnLAN_Click(object sender, RoutedEventArgs e)
    {
      this.NotifyViewSwitch(ViewType.WakeOnLan);
    }
  }
}
