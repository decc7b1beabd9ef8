using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// One outgoing send (an e-mailed bill, a document sent on WhatsApp ...) as the send queue
    /// overlay shows it: where it goes, what it is, and how far it got.
    /// </summary>
    public partial class SendJob : ObservableObject
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public SendJobChannel Channel { get; init; }
        public string Target { get; init; } = "";
        public string Name { get; init; } = "";
        public DateTime Created { get; } = DateTime.Now;
        [ObservableProperty] public partial SendJobStatus Status { get; set; } = SendJobStatus.Pending;
        [ObservableProperty] public partial string Message { get; set; } = "";
    }

    /// <summary>
    /// The sends of this process (the send queue overlay): a job is queued while its document is
    /// prepared, marked sending, then leaves the queue when sent or stays there marked failed with
    /// the reason.
    /// </summary>
    public static class SendQueueService
    {
        public static ObservableCollection<SendJob> Jobs { get; } = new();

        private static void OnUi(Action action)
        {
            if (ZendeRix.Models.MenuList.UiThreadInvoke != null) ZendeRix.Models.MenuList.UiThreadInvoke(action);
            else action();
        }

        public static SendJob Enqueue(SendJobChannel channel, string target, string name)
        {
            var job = new SendJob { Channel = channel, Target = target ?? "", Name = name ?? "" };
            OnUi(() => Jobs.Add(job));
            return job;
        }

        public static void MarkSending(SendJob job)
        {
            if (job == null) return;
            OnUi(() => { job.Status = SendJobStatus.Sending; job.Message = ""; });
        }

        public static void MarkSent(SendJob job)
        {
            if (job == null) return;
            OnUi(() => Jobs.Remove(job));
        }

        public static void MarkFailed(SendJob job, string reason)
        {
            if (job == null) return;
            OnUi(() => { job.Status = SendJobStatus.Failed; job.Message = reason ?? ""; });
        }
    }
}
