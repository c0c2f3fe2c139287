/*
 * Base for view models. SetProperty assigns a backing field and raises PropertyChanged only when
 * object.Equals finds the value different, returning whether it changed. The lifecycle hooks are
 * empty for subclasses to override.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
  public class ViewModelBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
    protected virtual bool SetProperty<T>(ref T member, T val, [CallerMemberName] string propertyName = null)
    {
      if (object.Equals(member, val))
        return false;

      member = val;
      this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      return true;
    }

    protected virtual void OnPropertyChanged(string propertyName) =>
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Drops every subscriber by swapping in a no-op delegate, so later notifications still raise
    /// without a null check.
    /// </summary>
    protected void ClearPropertyChangedClients() => PropertyChanged = delegate { };

    public virtual void OnStart()
    {

    }

    public virtual void OnSleep()
    {

    }

    public virtual void OnResume()
    {

    }
  }
}
