namespace SyncView.Tutorial
{
  /// <summary>
  /// The tutorial's pages. Root is the menu every page's Back leads to.
  /// </summary>
  public enum ViewType
  {
    Root,
    Intro,
    PairFirst,
    PairSecond,
    Sync,
    WakeOnLan
  }
}
