// Tests of Teste2 through Form1 as Program creates it, with the stand-ins from stubs/ and a client on 127.0.0.1:9192.
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teste2.Tests
{
    /// <summary>
    /// Each test gets a fresh temp game folder and telemetry file, with TELEMETRY_DATA pointing at
    /// that file and config.ini naming the folder. It opens Form1 through Open and checks the
    /// copied plugins, the command file, the labels, the captured message boxes and the WebSocket
    /// server on port 9192. Dispose aborts clients and closes forms, then pumps messages before
    /// deleting the temp data, so the server has released the port and the files. Parallel runs are
    /// turned off for the assembly because every test shares that port, config.ini and the current
    /// directory.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        private static readonly string output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random game
        /// folder.
        /// </summary>
        private readonly string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string telemetry = Path.GetTempFileName();
        private readonly List<string> messageBoxes = new List<string>();
        private readonly List<Form1> forms = new List<Form1>();
        private readonly List<ClientWebSocket> clients = new List<ClientWebSocket>();

        public Form1Tests()
        {
            Environment.CurrentDirectory = output;
            Environment.SetEnvironmentVariable("TELEMETRY_DATA", telemetry);
            File.WriteAllText(telemetry, "{\"gear\": 4}");
            // This default config applies unless a test overwrites config.ini before calling Open.
            WriteConfig($"[Paths]\nGamePath={game}\n");
        }

        public void Dispose()
        {
            clients.ForEach(client => client.Abort());
            forms.Where(form => !form.IsDisposed).ToList().ForEach(form => form.Close());
            // The condition is never true, so this only pumps messages for 300 ms, letting the
            // closing forms stop their servers before the next test binds the port.
            WaitUntil(() => false, 300);
            Directory.Delete(game, true);
            File.Delete(telemetry);
        }

        private string Plugins => Path.Combine(game, "bin", "win_x64", "plugins");
        private string CommandFile => Path.Combine(game, "bin", "win_x64", "command_file.log");

        [Fact]
        public void GamePathIsReadFromThePathsSectionAndAnEmptyOneInstallsNothing()
        {
            // The GamePath in [Other] and the commented-out line must both be skipped, and the
            // spaced one in [Paths] must be used; the plugins landing under game proves which one
            // was read.
            WriteConfig($"[Other]\nGamePath={game}/other\n[Paths]\n; GamePath={game}/comment\nGamePath = {game}\n");
            Open();
            Assert.True(File.Exists(Path.Combine(Plugins, "telemetry.dll")));
            Assert.True(File.Exists(Path.Combine(Plugins, "input.dll")));
            Assert.Empty(messageBoxes);

            // With an empty GamePath, exactly one message box is expected, and the warning label
            // keeps its starting text.
            WriteConfig("[Paths]\nGamePath=\n");
            Form1 form = Open();
            Assert.Equal(new[] { "Configuração ausente! Verifique o config.ini." }, messageBoxes);
            Assert.Equal("Aguardando conexao...", Label(form, "lblWarnings"));
        }

        [Fact]
        public void PluginsAreCopiedWhenAbsentAndLeftAsTheyAreWhenPresent()
        {
            Directory.CreateDirectory(Plugins);
            // A file that is not a real DLL stands in for a user's plugin; it must survive
            // unchanged, while the absent telemetry.dll is copied byte for byte.
            File.WriteAllText(Path.Combine(Plugins, "input.dll"), "the user's own");
            Open();
            Assert.Equal(File.ReadAllBytes(Path.Combine(output, "Resources", "telemetry.dll")), File.ReadAllBytes(Path.Combine(Plugins, "telemetry.dll")));
            Assert.Equal("the user's own", File.ReadAllText(Path.Combine(Plugins, "input.dll")));
        }

        [Fact]
        public void AMissingPluginSourceIsAnErrorAndStartsNoServer()
        {
            string source = Path.Combine(output, "Resources", "input.dll");
            // The finally block moves the source back even if Open throws, so later tests still
            // find it.
            File.Move(source, source + ".away");
            Form1 form;
            try
            {
                form = Open();
            }
            finally
            {
                File.Move(source + ".away", source);
            }
            Assert.Equal(new[] { "input.dll não encontrado!" }, messageBoxes);
            Assert.Equal("Baixe o projeto novamente.", Label(form, "lblWarnings"));
            Assert.False(File.Exists(Path.Combine(Plugins, "input.dll")));
            // A refused connection is what shows that no server is listening.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9192));
        }

        [Fact]
        public void EachCommandAClientSendsBecomesALineOfTheEmptiedCommandFile()
        {
            Directory.CreateDirectory(Plugins);
            // The stale line must be gone as soon as the form opens, before any client connects.
            File.WriteAllText(CommandFile, "old command\n");
            Form1 form = Open();
            Assert.Equal("", File.ReadAllText(CommandFile));
            ClientWebSocket client = Connect();
            Send(client, "BTN_1");
            Send(client, "BTN_2");
            AssertLabel(form, "lblWarnings", "Received: BTN_2");
            // Commands are appended in arrival order, each followed by Environment.NewLine.
            Assert.Equal("BTN_1" + Environment.NewLine + "BTN_2" + Environment.NewLine, File.ReadAllText(CommandFile));
        }

        [Fact]
        public void TelemetryGoesToEveryClientAndShowsOnlyWhenItHoldsGear()
        {
            Form1 form = Open();
            ClientWebSocket first = Connect();
            ClientWebSocket second = Connect();
            Assert.Equal("{\"gear\": 4}", Receive(first));
            Assert.Equal("{\"gear\": 4}", Receive(second));
            AssertLabel(form, "lblInfo", "{\"gear\": 4}");

            // Without a gear key the label falls back to its waiting text, though the file still
            // changed.
            File.WriteAllText(telemetry, "{\"speed\": 0}");
            AssertLabel(form, "lblInfo", "Aguardando dados...");
        }

        [Fact]
        public void ConnectAndDisconnectShowAndClosingTheFormFreesThePort()
        {
            Form1 form = Open();
            ClientWebSocket client = Connect();
            AssertLabel(form, "lblWarnings", "Client connected: 127.0.0.1");
            Await(client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
            AssertLabel(form, "lblWarnings", "Client disconnected");

            form.Close();
            // After the pause, binding 9192 again would throw SocketException if the closed form
            // still held the port.
            WaitUntil(() => false, 300);
            var listener = new TcpListener(IPAddress.Any, 9192);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void ATelemetryPluginThatDoesNotLoadOrLacksGetTelemetryDataStartsNoServer()
        {
            Directory.CreateDirectory(Plugins);
            foreach (string notAPlugin in new[] { Path.Combine(output, "Resources", "input.dll"), Path.Combine(output, "libkernel32.so") })
            {
                // Each candidate overwrites telemetry.dll in turn, and each form is closed before
                // the next Open so the port check starts clean.
                File.Copy(notAPlugin, Path.Combine(Plugins, "telemetry.dll"), true);
                Form1 form = Open();
                Assert.Equal("Falha ao carregar a DLL.", Label(form, "lblWarnings"));
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9192));
                form.Close();
            }
        }

        [Fact]
        public void BothLocalAddressLabelsAreFilled()
        {
            Form1 form = Open();
            var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToList();
            // Either label may show this fallback text instead of an address.
            addresses.Add("Não conectado");
            Assert.Contains(Label(form, "lblIPw").Substring("IP Wi-Fi: ".Length), addresses);
            Assert.Contains(Label(form, "lblIPe").Substring("IP Ethernet: ".Length), addresses);
        }

        private static void WriteConfig(string text) => File.WriteAllText(Path.Combine(output, "_Config", "config.ini"), text);

        private static string Label(Form form, string name) => form.Controls[name].Text;

        // Shows a new Form1; a timer closes each MessageBox that its constructor opens and keeps its text.
        private Form1 Open()
        {
            // MessageBox runs a modal message loop, so this UI-thread timer still ticks while the
            // Form1 constructor is blocked on a box. The using block disposes it on return, so
            // only boxes opened during construction and Show are captured.
            using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                closer.Tick += (sender, e) =>
                {
                    // ToList copies the set first, because closing a box changes
                    // Application.OpenForms during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => !(form is Form1)).ToList())
                    {
                        // The text comes from a non-public field named msgbox_text on the box's
                        // type; if that type has no such field, GetField returns null and this
                        // line throws.
                        messageBoxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                closer.Start();
                var form = new Form1();
                forms.Add(form);
                form.Show();
                return form;
            }
        }

        /// <summary>
        /// Polls every 10 ms while pumping the message queue, so the form's handlers and timers
        /// keep running. It returns the last check, so a condition met right at the timeout still
        /// counts as met.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        private static void AssertLabel(Form form, string name, string expected)
        {
            // The result is ignored; on timeout, Assert.Equal reports the label's actual text.
            WaitUntil(() => Label(form, name) == expected);
            Assert.Equal(expected, Label(form, name));
        }

        private static void Await(Task task)
        {
            // Pumping instead of blocking lets work on the UI thread go on while the task runs;
            // Wait then rethrows any fault the task ended with.
            Assert.True(WaitUntil(() => task.IsCompleted), "timed out");
            task.Wait();
        }

        private ClientWebSocket Connect()
        {
            var client = new ClientWebSocket();
            // The client is recorded before connecting so Dispose aborts it even when the connect
            // fails.
            clients.Add(client);
            Await(client.ConnectAsync(new Uri("ws://127.0.0.1:9192"), CancellationToken.None));
            return client;
        }

        private static void Send(ClientWebSocket client, string text) =>
            Await(client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None));

        private static string Receive(ClientWebSocket client)
        {
            var buffer = new ArraySegment<byte>(new byte[4096]);
            // One ReceiveAsync call returns at most the first 4096 bytes of a message; the
            // telemetry JSON in these tests is far shorter than that.
            Task<WebSocketReceiveResult> receive = client.ReceiveAsync(buffer, CancellationToken.None);
            Await(receive);
            return Encoding.UTF8.GetString(buffer.Array, 0, receive.Result.Count);
        }
    }
}
