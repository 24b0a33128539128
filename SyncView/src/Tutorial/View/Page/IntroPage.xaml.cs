/*
 * Intro page of the tutorial. At construction it fills its title and body from DataProvider
 * translations. Its back button asks any OnViewSwitch subscriber to show the Root page.
 */
using MultiLanguage;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Tutorial.View.Page
{
  /// <summary>
  /// IntroPage.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class IntroPage : UserControl, IView
  {
    public event dlg_Switch OnViewSwitch;

    public IntroPage()
    {
      InitializeComponent();
      this.ApplyMultiLanguage();
    }

    private void ApplyMultiLanguage()
    {
      // 제목
      this.txTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.WhatIsSmartSync);
      // 본문
      this.txIntro1.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Intro1);
      this.txIntro2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Intro2);
      this.txIntro4.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Intro4);
      // Shows two translated strings as two lines, each prefixed with a dash.
      this.txIntro4_1.Text = "- " + DataProvider.GetTranslatedStr(DataProvider.QueryData.Intro4_1) + Environment.NewLine + "- " + DataProvider.GetTranslatedStr(DataProvider.QueryData.Intro4_2);
    }
    /// <summary>
    /// Raising the event with no subscriber does nothing, so the page works even when nothing
    /// listens.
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
  }
}
