/*
 * Holds task report rows in an observable collection that is created empty on first read if none
 * was set.
 */
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    public class TaskList
    {
        ObservableCollection<vmTaskReport>? _Data;
        public ObservableCollection<vmTaskReport> Data { get => _Data ?? (_Data = new ObservableCollection<vmTaskReport>()); set => _Data = value; }
    }
}
