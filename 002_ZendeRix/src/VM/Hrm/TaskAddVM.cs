/*
 * Saves a new task definition, typed into the bound TaskAddModel, as one JSON row in
 * pelbevan_pref, then disposes the model and asks the owning view to close. If the task text is
 * empty, it shows an error box and writes nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json;
using System.Windows;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.TaskAddModel;

namespace ZendeRix.VM.Hrm
{
    public partial class TaskAddVM : ObservableObject
    {
        [JsonIgnore]
        public IAsyncCommand TaskaddBtn
        {
            get
            {
                // Each read of the property builds a new RelayCommandAsync around TaskaddFn.
                return new RelayCommandAsync(TaskaddFn);
            }
        }
        /// <summary>
        /// Set by whoever hosts this view model; it is invoked only after a successful insert, and
        /// does nothing while unset.
        /// </summary>
        [JsonIgnore]
        public Action? CloseFn { get; set; }
        private async Task TaskaddFn(object obj)
        {
            if (!string.IsNullOrEmpty(Task.Task))
            {
                string moredetails = JsonConvert.SerializeObject(Task);
                // The whole model is stored as JSON under mode 'Test Task', the same mode both
                // report view models filter pelbevan_pref on, so the two must match.
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('Test Task','" + PelbeVanDb.MEs(moredetails) + "')", "Task Added Successfully", "");
                // Runs after the JSON has already been built, so disposing the model cannot change
                // the stored row.
                Task.Dispose();
                this.CloseFn?.Invoke();

            }
            else
            {
                MessageBox2.GetService().ShowE("Please enter Task", "Task Add", 2);
                return;
            }
        }

        /// <summary>
        /// The generated Task property is what TaskaddFn validates and serializes.
        /// </summary>
        [ObservableProperty]
        TaskAddModel task = new TaskAddModel() ;

        public TaskAddVM()
        {


        }


    }
}
