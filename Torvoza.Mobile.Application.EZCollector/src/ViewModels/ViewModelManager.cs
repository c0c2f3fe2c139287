/*
 * Holds one lazily created instance of each of five view models. Each getter builds its instance
 * the first time it is called, calls OnStart on it, and returns the same object afterwards. The
 * static OnStart, OnSleep and OnResume pass app lifecycle events to whichever instances already
 * exist, in a fixed order.
 */
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS;
using Torvoza.Mobile.Application.EZCollector.ViewModels.Settings;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
  //This static class manages the lifetime of all our viewmodels, such that all the View Models in our application
  //are good singletons, and that we defer the instantiation of these view models until we need them, minimizing
  //the app's starting up time.
  static class ViewModelManager
  {
    /// <summary>
    /// One lock is shared by all five getters, so creating one view model blocks creating any other
    /// at the same time.
    /// </summary>
    static object m_threadLock = new object();

    static GnssStatusViewModel m_stPosition = null;
    public static GnssStatusViewModel GetGnssStatusViewModel()
    {
      // Inside the lock, the null check and creation form one step, so concurrent first calls
      // build one instance and call OnStart on it once.
      lock (m_threadLock)
      {
        if (m_stPosition == null)
        {
          m_stPosition = new GnssStatusViewModel();
          m_stPosition.OnStart();
        }
      }

      return m_stPosition;
    }

    static ProjectViewModel m_stProject = null;
    /// <summary>
    /// navigateTo is used only when the instance is first built; later calls ignore the argument
    /// and return the existing view model.
    /// </summary>
    public static ProjectViewModel GetProjectViewModel(ICollectorNavigation navigateTo)
    {
      lock (m_threadLock)
      {
        if (m_stProject == null)
        {
          m_stProject = new ProjectViewModel(navigateTo);
          m_stProject.OnStart();
        }
      }

      return m_stProject;
    }

    static CollectViewModel m_stCollectFeat = null;
    public static CollectViewModel GetCollectViewModel(ICollectorNavigation navigateTo)
    {
      lock (m_threadLock)
      {
        if (m_stCollectFeat == null)
        {
          m_stCollectFeat = new CollectViewModel(navigateTo);
          m_stCollectFeat.OnStart();
        }
      }

      return m_stCollectFeat;
    }

    static GNSSDeviceViewModel m_stGNSSDevice = null;
    public static GNSSDeviceViewModel GetGNSSDeviceViewModel()
    {
      lock (m_threadLock)
      {
        if (m_stGNSSDevice == null)
        {
          m_stGNSSDevice = new GNSSDeviceViewModel();
          m_stGNSSDevice.OnStart();
        }
      }

      return m_stGNSSDevice;
    }

    static FormEditViewModel m_stFormEdit = null;
    public static FormEditViewModel GetFormEditViewModel(ICollectorNavigation navigateTo)
    {
      lock (m_threadLock)
      {
        if (m_stFormEdit == null)
        {
          m_stFormEdit = new FormEditViewModel(navigateTo);
          m_stFormEdit.OnStart();
        }
      }

      return m_stFormEdit;
    }

    /// <summary>
    /// Instances created earlier get OnStart a second time here, in addition to the call made when
    /// they were built; ones never requested are skipped.
    /// </summary>
    public static void OnStart()
    {
      if (m_stPosition != null) m_stPosition.OnStart();
      if (m_stProject != null) m_stProject.OnStart();
      if (m_stCollectFeat != null) m_stCollectFeat.OnStart();
      if (m_stGNSSDevice != null) m_stGNSSDevice.OnStart();
      if (m_stFormEdit != null) m_stFormEdit.OnStart();
    }

    /// <summary>
    /// These checks read the fields without taking m_threadLock, unlike the getters.
    /// </summary>
    public static void OnSleep()
    {
      if (m_stPosition != null) m_stPosition.OnSleep();
      if (m_stProject != null) m_stProject.OnSleep();
      if (m_stCollectFeat != null) m_stCollectFeat.OnSleep();
      if (m_stGNSSDevice != null) m_stGNSSDevice.OnSleep();
      if (m_stFormEdit != null) m_stFormEdit.OnSleep();
    }

    public static void OnResume()
    {
      if (m_stPosition != null) m_stPosition.OnResume();
      if (m_stProject != null) m_stProject.OnResume();
      if (m_stCollectFeat != null) m_stCollectFeat.OnResume();
      if (m_stGNSSDevice != null) m_stGNSSDevice.OnResume();
      if (m_stFormEdit != null) m_stFormEdit.OnResume();
    }
  }
}
