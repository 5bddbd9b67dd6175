/*
 * Contract to reload data and subscribe or unsubscribe all event listeners, with T deriving from
 * BindableBase.
 */
using EZMetrology.MVVM;

namespace PellaRen.Common.Abstract
{
    public interface IReloadDataVM<T> where T : BindableBase
    {
        void ReloadData();

        void SubscribeAllEventListeners();

        void UnsubscribeAllEventListeners();
    }
}
