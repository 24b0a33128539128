using SyncView.Server;
using SyncView.Tutorial.View.Page;
using System.Collections.Generic;

namespace SyncView.Tutorial
{
  /// <summary>
  /// Holds one instance of each tutorial page and hands the page a switch asks for to
  /// OnViewSwitch.
  /// </summary>
  public class ViewController
  {
    public delegate void dlg_ViewSwitch(IView view);

    /// <summary>
    /// Raised with the page to show.
    /// </summary>
    public event dlg_ViewSwitch OnViewSwitch;

    private Dictionary<ViewType, IView> Views = new Dictionary<ViewType, IView>();

    /// <summary>
    /// Creates the pages and listens to each page's switch requests.
    /// </summary>
    public void Initialize()
    {
      Views.Clear();
      Views.Add(ViewType.Root, new Root());
      Views.Add(ViewType.Intro, new IntroPage());
      Views.Add(ViewType.PairFirst, new PairFirstPage());
      Views.Add(ViewType.PairSecond, new PairSecondPage());
      Views.Add(ViewType.Sync, new SyncPage());
      Views.Add(ViewType.WakeOnLan, new WakeOnLanTutorial());

      foreach (IView view in Views.Values)
      {
        view.OnViewSwitch += View_OnViewSwitch;
      }
    }

    /// <summary>
    /// The first page shown: the root menu.
    /// </summary>
    public IView GetInitView()
    {
      return GetView(ViewType.Root);
    }

    private IView GetView(ViewType type)
    {
      return Views[type];
    }

    private void View_OnViewSwitch(ViewType type)
    {
      if (OnViewSwitch != null)
        OnViewSwitch(GetView(type));
    }
  }
}
