/*
 * Runs a window that connects a native telemetry DLL with WebSocket clients. At construction it
 * reads the game path from an INI file, empties a command file, shows local IPv4 addresses, copies
 * two DLLs into the game's plugins folder when they are missing, then loads one DLL and binds its
 * exported GetTelemetryData. If that succeeds, a worker thread polls the function every 100 ms,
 * shows the text and broadcasts it to clients on port 9192. Each message a client sends is
 * appended as a line to the command file. Closing the form stops polling, disposes the server and
 * frees the DLL, but only when setup passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Fleck;
namespace Teste2
{
    public partial class Form1 : Form
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Clients that have opened and not yet closed; every read and write goes through
        /// clientsLock, because socket callbacks and the polling thread touch it from different
        /// threads.
        /// </summary>
        private List<IWebSocketConnection> clients = new List<IWebSocketConnection>();
        private readonly object clientsLock = new object();
        /// <summary>
        /// Resolved against the executable's directory, not the working directory, so the INI is
        /// found however the program is launched.
        /// </summary>
        private static string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_Config/config.ini");
        /// <summary>
        /// Folder holding the bundled DLLs that are copied into the game when they are absent
        /// there.
        /// </summary>
        private string projectPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
        public static Form1 Instance { get; private set; }

        private bool loop = true;
        /// <summary>
        /// Cleared by any failed setup step; it both blocks loading the DLL and skips the cleanup
        /// in OnFormClosed.
        /// </summary>
        private bool installed = true;
        public Form1()
        {
            InitializeComponent();
            this.Text = "Button Box By Fenvovel";
            this.Icon = new Icon("btnbx.ico");
            Instance = this;
            // With no INI file, no [Paths] section or an empty GamePath, the empty default is
            // returned and construction stops early, so the IP labels keep their designer text.
            gamePath = GetValueFromIni("Paths", "GamePath", "");
            if (string.IsNullOrWhiteSpace(gamePath))
            {
                MessageBox.Show("Configuração ausente! Verifique o config.ini.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                installed = false;
                return;
            }
            string pluginsPath = Path.Combine(gamePath, "bin\\win_x64\\plugins");
            if (!Directory.Exists(pluginsPath))
            {
                Directory.CreateDirectory(pluginsPath);
            }
            telemetryFile = Path.Combine(gamePath, "bin\\win_x64\\plugins\\telemetry.dll");
            inputFile = Path.Combine(gamePath, "bin\\win_x64\\plugins\\input.dll");
            commandFile = Path.Combine(gamePath, "bin\\win_x64\\command_file.log");
            // Empties any commands left from an earlier run, so the file holds only what clients
            // send from now on.
            System.IO.File.WriteAllText(commandFile, string.Empty);
            SetLocalIPs();
            if (!File.Exists(telemetryFile))
            {
                string origem = Path.Combine(projectPath, "telemetry.dll");

                if (File.Exists(origem))
                {
                    // Copied only when the target is absent; a DLL already in the game folder is
                    // never overwritten.
                    File.Copy(origem, telemetryFile, true);
                    lblWarnings.Text = "telemetry.dll copiado para o diretório do jogo.";
                }
                else
                {
                    installed = false;
                    MessageBox.Show("telemetry.dll não encontrado!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            if (!File.Exists(inputFile))
            {
                string origem = Path.Combine(projectPath, "input.dll");

                if (File.Exists(origem))
                {
                    File.Copy(origem, inputFile, true);
                    lblWarnings.Text = "input.dll copiado para o diretório do jogo.";
                }
                else
                {
                    installed = false;
                    MessageBox.Show("input.dll não encontrado!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            if (installed)
            {
                // The server starts only when both DLLs are in place and the telemetry export was
                // bound.
                if (LoadTelemetryDll(telemetryFile))
                {
                    startWebsocketServer();
                }
                else
                {
                    lblWarnings.Text = "Falha ao carregar a DLL.";
                }
            }
            else
            {
                lblWarnings.Text = "Baixe o projeto novamente.";
            }
        }
        private bool LoadTelemetryDll(string path)
        {
            // The handle is stored even when GetProcAddress fails afterwards, so OnFormClosed
            // still frees it.
            telemetryDllHandle = LoadLibrary(path);
            if (telemetryDllHandle == IntPtr.Zero)
                return false;
            IntPtr funcPtr = GetProcAddress(telemetryDllHandle, "GetTelemetryData");
            if (funcPtr == IntPtr.Zero)
                return false;

            // Wraps the native export as a callable delegate; the DLL must stay loaded for as long
            // as the delegate is used.
            GetTelemetryData = Marshal.GetDelegateForFunctionPointer<GetTelemetryDataDelegate>(funcPtr);
            return true;
        }
        private static string readData()
        {
            // Returns empty before the form is constructed or when the export was not bound, which
            // GameData shows as waiting for data.
            if (Instance == null || Instance.GetTelemetryData == null)
                return string.Empty;

            IntPtr ptr = Instance.GetTelemetryData();
            // Copies the native ANSI string into a managed one; a null pointer gives null, which
            // the caller's whitespace check treats like empty.
            return Marshal.PtrToStringAnsi(ptr);
        }

        private void GameData()
        {
            // Stops only once OnFormClosed sets loop to false, and then only after the current
            // sleep ends.
            while (loop == true)
            {
                string msg = readData();
                if (string.IsNullOrWhiteSpace(msg))
                {
                    UpdateLabel("Aguardando dados...");
                }
                else
                {
                    UpdateLabel(msg);
                    sendToAll(msg);
                }
                System.Threading.Thread.Sleep(100);
            }
        }
        private void startWebsocketServer()
        {
            // GameData and the clients' handlers Invoke on the form and on lblInfo from their own threads: both need their handles first.
            CreateHandle();
            _ = lblInfo.Handle;
            FleckLog.Level = LogLevel.Info;
            // Listens on every local interface, so clients can reach it through the IPv4 addresses
            // shown in the IP labels.
            server = new WebSocketServer("ws://0.0.0.0:9192");
            Thread t = new Thread(() =>
                            {
                                GameData();
                            });
            t.Start();
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // Sets the polling flag back to true when a client connects; it does not
                    // restart a thread that has already left its loop.
                    loop = true;
                    lock (clientsLock)
                    {
                        clients.Add(socket);
                    }
                    Invoke(new Action(() =>
                    {
                        lblWarnings.Text = $"Client connected: {socket.ConnectionInfo.ClientIpAddress}";
                    }));
                };
                socket.OnClose = () =>
                {
                    lock (clientsLock)
                    {
                        clients.Remove(socket);
                    }
                    Invoke(new Action(() =>
                    {
                        lblWarnings.Text = "Client disconnected";
                    }));
                };
                socket.OnMessage = message =>
                {
                    // Each message becomes one line of the command file emptied in the
                    // constructor.
                    System.IO.File.AppendAllText(commandFile, message + Environment.NewLine);
                    Invoke(new Action(() =>
                    {
                        lblWarnings.Text = $"Received: {message}";
                    }));
                };
            });
        }

        private void sendToAll(string mensagem)
        {
            // The lock is held for the whole broadcast, so a client that connects or disconnects
            // meanwhile waits until every send has been issued.
            lock (clientsLock)
            {
                foreach (var client in clients)
                {
                    client.Send(mensagem);
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Skipped when setup failed, because then no server or worker thread was started.
            if (installed == true)
            {
                loop = false;
                server?.Dispose();
                if (telemetryDllHandle != IntPtr.Zero)
                    FreeLibrary(telemetryDllHandle);
            }
        }
        private void UpdateLabel(string text)
        {
            // Any text without the case-sensitive word "gear" is shown as waiting, so only such
            // telemetry reaches the label; sendToAll still receives the raw message.
            if (!text.Contains("gear")) {
                text = "Aguardando dados...";
            }
            if (lblInfo.InvokeRequired)
            {
                try
                {
                    // Invoke runs the assignment on the UI thread and blocks the polling thread
                    // until it finishes.
                    lblInfo.Invoke(new Func<string>(() => lblInfo.Text = text));
                }
                catch (InvalidOperationException)
                {
                    // The form was closed, and its handle destroyed, after the loop's check.
                }
            }
            else
            {
                lblInfo.Text = text;
            }
        }
        private void SetLocalIPs()
        {
            string wifiIp = "Não conectado";
            string ethernetIp = "Não conectado";

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                // Lower-casing makes the filter case-insensitive, so an interface described as
                // "VMware Virtual Ethernet" is skipped.
                if (networkInterface.Description.ToLower().Contains("virtual") ||
                    networkInterface.Description.ToLower().Contains("vmware"))
                    continue;

                var props = networkInterface.GetIPProperties();

                // Keeping only interfaces with an IPv4 gateway drops loopback and host-only
                // adapters that clients could not reach.
                if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                    continue;

                foreach (var ip in props.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipText = ip.Address.ToString();
                        string name = networkInterface.Name.ToLower();

                        // The wireless test runs first, so an Ethernet-type interface whose name
                        // contains "wi-fi" counts as Wi-Fi; when several interfaces match, the
                        // last IPv4 address found wins.
                        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            name.Contains("wi-fi"))
                        {
                            wifiIp = ipText;
                        }
                        else if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                 name.Contains("ethernet"))
                        {
                            ethernetIp = ipText;
                        }
                    }
                }
            }

            lblIPw.Text = $"IP Wi-Fi: {wifiIp}";
            lblIPe.Text = $"IP Ethernet: {ethernetIp}";
        }
        private string GetValueFromIni(string section, string key, string defaultValue)
        {
            if (!File.Exists(iniPath))
                return defaultValue;

            string[] lines = File.ReadAllLines(iniPath);
            string currentSection = "";

            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // Blank lines and lines starting with ';' are comments and never change the
                // current section.
                if (trimmed.StartsWith(";") || string.IsNullOrEmpty(trimmed))
                    continue;

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2);
                    continue;
                }

                // Keys before the first section header belong to the empty section, and matching
                // is case-sensitive.
                if (currentSection == section)
                {
                    // Splits at the first '=' only: "GamePath = C:\Games\X=1" gives the key
                    // "GamePath" and the value "C:\Games\X=1" once trimmed.
                    string[] parts = trimmed.Split(new[] { '=' }, 2);
                    if (parts.Length == 2 && parts[0].Trim() == key)
                    {
                        // The first match is returned, so a later duplicate key in the same
                        // section is ignored.
                        return parts[1].Trim();
                    }
                }
            }
            return defaultValue;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Instance = this;
        }

        private void lnkFenvovel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://buttonbox.example",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Matches the export's signature: no arguments, returning a pointer to a zero-terminated
        /// ANSI string owned by the DLL.
        /// </summary>
        private delegate IntPtr GetTelemetryDataDelegate();
    }
}
