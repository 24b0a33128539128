namespace SyncView.Tutorial
{
  /// <summary>
  /// Asks for the tutorial page of the given type.
  /// </summary>
  public delegate void dlg_Switch(ViewType type);

  /// <summary>
  /// A tutorial page. It raises OnViewSwitch with the page it wants next, and the
  /// ViewController answers with that page.
  /// </summary>
  public interface IView
  {
    event dlg_Switch OnViewSwitch;
  }
}
