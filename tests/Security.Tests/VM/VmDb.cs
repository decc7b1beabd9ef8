using System.Text.RegularExpressions;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace Security.Tests.VM;

/// <summary>What the view-model tests share: a no-screen message service and the schema's tables.</summary>
internal static class VmDb
{
    /// <summary>No screen here: questions get Answer, every message is recorded.</summary>
    internal sealed class NoScreen : IMessageBoxService
    {
        public MessageBoxResult Answer { get; set; } = MessageBoxResult.No;
        public List<string> Said { get; } = new();
        public void Show(string message, string title) => Said.Add(message);
        public void ShowE(string msg, string Head = "", int timeInSeconds = 2) => Said.Add(msg);
        public void ShowS(string msg, string Head = "", int timeInSeconds = 2) => Said.Add(msg);
        public void ShowN(string msg, string Head = "", int timeInSeconds = 2) => Said.Add(msg);
        public void ShowI(string msg, string Head = "", int timeInSeconds = 2) => Said.Add(msg);
        public void Alert(string msg, string title, MessageType messageType) => Said.Add(msg);
        public void Debug(string msg, string Head = "") => Said.Add(Head + ": " + msg);
        public Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false)
        {
            Said.Add(msg);
            return Task.FromResult(Answer);
        }
        public Task<string> ShowOptions(List<string> list, bool ValueMandatory, bool showTextField, string msg, string Head = "") => Task.FromResult<string>(null!);
        public void EInvoiceNotify(object c) { }
        public Task CustomDialog(object content, object owner = null!) => Task.CompletedTask;
        public override string ToString() => string.Join(" | ", Said);
    }

    internal static NoScreen Screen(MessageBoxResult answer = MessageBoxResult.No)
    {
        var s = new NoScreen { Answer = answer };
        MessageBox2.SetService(s);
        return s;
    }

    /// <summary>The named tables as the embedded base schema creates them.</summary>
    internal static async Task Tables(params string[] names)
    {
        string schema = SetupWizardHelper.EmbeddedDbStructureSql()!;
        foreach (var name in names)
        {
            string create = Regex.Match(schema, $@"CREATE TABLE `{name}` \(.*?\)[^;]*;", RegexOptions.Singleline).Value;
            Assert.NotEqual("", create);
            Assert.True(await PelbeVanDb.MySQLWorkAsync(create.Replace($"CREATE TABLE `{name}`", $"CREATE TABLE IF NOT EXISTS `{name}`")));
        }
    }

    internal static Task<string> Str(string sql, params (string, object?)[] p)
        => PelbeVanDb.MySQLStringAsync(sql, p.ToDictionary(x => x.Item1, x => x.Item2));

    /// <summary>
    /// Runs the handler behind a page's command. The commands themselves raise WPF's
    /// CommandManager, which does not load here, so the handler they wrap is called instead.
    /// </summary>
    internal static Task Run(object vm, string handler, object? arg = null)
    {
        var m = vm.GetType().GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!;
        return (Task)m.Invoke(vm, m.GetParameters().Length == 0 ? null : new[] { arg })!;
    }

    /// <summary>Waits for work the view-model starts and does not await (constructors, fire-and-forget loads).</summary>
    internal static async Task Until(Func<Task<bool>> done, int ms = 10000)
    {
        for (int t = 0; t < ms && !await done(); t += 100) await Task.Delay(100);
    }
}
