/*
 * Starts a local web stack and opens the application in a browser window. Main resolves the site
 * root, clears a marker file and stale pid files, and starts Apache and MySQL through
 * IniciarServicioOEjecutable, which tries a Windows service first and then runs the executable
 * directly if no process of that name exists. It also starts a Cloudflare tunnel when its
 * executable and a non-empty token file are present. It then polls port 80 with PuertoAbierto and
 * starts the PHP migration without waiting for it. Finally it picks a URL and window flags from
 * the command-line words and opens them in the browser chosen by ObtenerNavegadorPreferido, or the
 * system default. Each step ignores its own failures so later steps still run.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;

namespace QuabeRen
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string rootDir = baseDir;
            // The root is the parent folder when that holds index.html, so a launcher placed one
            // level below the site still finds it. Otherwise it is the launcher's own folder if
            // that has index.html, and failing both a fixed path.
            if (File.Exists(Path.Combine(baseDir, "..", "index.html"))) {
                rootDir = Path.GetFullPath(Path.Combine(baseDir, ".."));
            }
            else if (File.Exists(Path.Combine(baseDir, "index.html"))) {
                rootDir = Path.GetFullPath(baseDir);
            }
            else {
                rootDir = @"C:\xampp\htdocs\quaroza-restaurant";
            }
            string xamppDir = @"C:\xampp";

            // Asegurar que el archivo de freno no exista
            string lockPath = Path.Combine(rootDir, "storage", "locks", ".servicios_detenidos");
            try
            {
                // If the delete fails, for example because the file is in use or access is denied,
                // the launch continues anyway.
                if (File.Exists(lockPath))
                    File.Delete(lockPath);
            }
            catch { }

            // 1. Iniciar Apache2.4 (si no está corriendo)
            if (Process.GetProcessesByName("httpd").Length == 0)
            {
                try
                {
                    // The pid file is removed only when no httpd process is running, so a live
                    // server's file is never touched.
                    string apachePid = Path.Combine(xamppDir, "apache", "logs", "httpd.pid");
                    if (File.Exists(apachePid)) File.Delete(apachePid);
                }
                catch { }
            }
            // The -d argument sets Apache's server root; if an httpd process already exists, the
            // direct-launch fallback does nothing.
            IniciarServicioOEjecutable("Apache2.4", Path.Combine(xamppDir, "apache", "bin", "httpd.exe"), "-d \"" + Path.Combine(xamppDir, "apache") + "\"", xamppDir);

            // 2. Iniciar MySQL (si no está corriendo)
            if (Process.GetProcessesByName("mysqld").Length == 0)
            {
                try
                {
                    string mysqlPid = Path.Combine(xamppDir, "mysql", "data", "mysql.pid");
                    if (File.Exists(mysqlPid)) File.Delete(mysqlPid);
                }
                catch { }
            }
            // MySQL is pointed at its my.ini through --defaults-file and run with --standalone
            // when started directly rather than as a service.
            IniciarServicioOEjecutable("MySQL", Path.Combine(xamppDir, "mysql", "bin", "mysqld.exe"), "--defaults-file=\"" + Path.Combine(xamppDir, "mysql", "bin", "my.ini") + "\" --standalone", xamppDir);

            // 3. Iniciar Túnel de Cloudflare
            string cloudflaredExe = Path.Combine(rootDir, "bin", "cloudflared.exe");
            // The whole tunnel step, including creating the log folder, is skipped when the tunnel
            // executable is missing.
            if (File.Exists(cloudflaredExe))
            {
                string logDir = Path.Combine(rootDir, "storage", "logs");
                try { Directory.CreateDirectory(logDir); } catch { }

                string logFile = Path.Combine(logDir, "cloudflared.log");

                // The log is rotated only when no tunnel process is running, since a running
                // instance would still be writing to it.
                if (Process.GetProcessesByName("cloudflared").Length == 0)
                {
                    try
                    {
                        if (File.Exists(logFile))
                        {
                            FileInfo fi = new FileInfo(logFile);
                            // The threshold is 5 * 1024 * 1024 = 5,242,880 bytes. The log is
                            // renamed to ".old", replacing any earlier backup, so only one old
                            // generation is kept.
                            if (fi.Length > 5 * 1024 * 1024) // Mayor a 5MB
                            {
                                string bakFile = logFile + ".old";
                                if (File.Exists(bakFile)) File.Delete(bakFile);
                                File.Move(logFile, bakFile);
                            }
                        }
                    }
                    catch { }
                }

                string tokenFile = Path.Combine(rootDir, "storage", "config", "tunnel_master.token");
                if (File.Exists(tokenFile))
                {
                    // Trim drops surrounding whitespace such as a trailing newline; a file holding
                    // only whitespace skips the tunnel launch.
                    string tokenValue = File.ReadAllText(tokenFile).Trim();
                    // An empty service name means only the direct launch is tried, and only if no
                    // cloudflared process exists. Double quotes are stripped from the token so the
                    // value stays inside its quoted argument.
                    if (!string.IsNullOrEmpty(tokenValue))
                    {
                        // Iniciamos Cloudflared
                        IniciarServicioOEjecutable("", cloudflaredExe, "tunnel --no-autoupdate --logfile \"" + logFile + "\" run --token \"" + tokenValue.Replace("\"", "") + "\"", rootDir);
                    }
                }
            }

            // 4. Esperar hasta 6 segundos a que el puerto 80 esté operativo
            for (int i = 0; i < 12; i++)
            {
                // The loop exits as soon as a connection succeeds; if port 80 never opens, startup
                // continues after the twelfth attempt. Each attempt waits up to 400 ms for the
                // connect, then sleeps 500 ms.
                if (PuertoAbierto("127.0.0.1", 80)) break;
                System.Threading.Thread.Sleep(500);
            }

            // 5. Ejecutar auto-migración y parches back
            string phpExe = Path.Combine(xamppDir, "php", "php.exe");
            string migratePath = Path.Combine(rootDir, "database", "migrate.php");
            // Both the PHP binary and the script must exist. The script is started hidden and is
            // not waited for, so it runs alongside the browser launch.
            if (File.Exists(phpExe) && File.Exists(migratePath))
            {
                try
                {
                    ProcessStartInfo migrateInfo = new ProcessStartInfo();
                    migrateInfo.FileName = phpExe;
                    migrateInfo.Arguments = "\"" + migratePath + "\"";
                    migrateInfo.CreateNoWindow = true;
                    migrateInfo.UseShellExecute = false;
                    migrateInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(migrateInfo);
                }
                catch { }
            }

            // 6. Determinar la URL de la aplicación
            string dirName = new DirectoryInfo(rootDir).Name;
            // A fixed folder name is used only when the directory name comes back empty.
            if (string.IsNullOrEmpty(dirName)) dirName = "zallevan-pos";

            string webUrl = "http://localhost/" + dirName + "/";
            string finalAppUrl = webUrl;
            string windowArgs = "--kiosk-printing";
            string lowerArgs = "";
            // The arguments are joined and lowercased, then matched as substrings, so
            // "administrador" matches "admin". The first branch that matches wins, in the order
            // licence, panel, offline, remote; for example "panel online" opens the panel.
            if (args != null && args.Length > 0) {
                lowerArgs = string.Join(" ", args).ToLower();
            }

            if (lowerArgs.Contains("planes") || lowerArgs.Contains("licencia"))
            {
                // The licence page opens in a fixed-size centered window instead of using the
                // kiosk printing flag.
                finalAppUrl = "http://localhost/licencias-quaroza/";
                windowArgs = "--window-size=1280,820 --window-position=center";
            }
            else if (lowerArgs.Contains("panel") || lowerArgs.Contains("admin"))
            {
                // The panel page is resolved under the same local base URL.
                finalAppUrl = webUrl + "panel.html";
                windowArgs = "--window-size=1120,800 --window-position=center";
            }
            else if (lowerArgs.Contains("offline") || lowerArgs.Contains("local"))
            {
                finalAppUrl = webUrl;
                windowArgs = "--kiosk-printing";
            }
            else if (lowerArgs.Contains("remoto") || lowerArgs.Contains("online"))
            {
                // The remote site is used only if a HEAD request for its index.html succeeds in
                // time; otherwise the local URL is used.
                string remoteUrl = "https://restaurant.pos-cloud.example/zallevan-pos/";
                bool isReachable = false;
                try
                {
                    // This sets the TLS version process-wide, before the request is created.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(remoteUrl + "index.html");
                    req.Method = "HEAD";
                    // Both timeouts are 1800 ms, which bounds how long startup can stall on an
                    // unreachable server.
                    req.Timeout = 1800;
                    req.ReadWriteTimeout = 1800;
                    using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                    {
                        // Any 2xx or 3xx status counts as reachable. HttpWebRequest throws on 4xx
                        // and 5xx, and the catch below leaves isReachable false in those cases.
                        if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 400)
                        {
                            isReachable = true;
                        }
                    }
                }
                catch { }

                if (isReachable)
                {
                    finalAppUrl = remoteUrl;
                }
                else
                {
                    finalAppUrl = webUrl;
                }
                // Both the remote and the local outcome open with kiosk printing.
                windowArgs = "--kiosk-printing";
            }
            else
            {
                finalAppUrl = webUrl;
                windowArgs = "--kiosk-printing";
            }

            // 7. Selector Inteligente del Navegador Maestro (Brave)
            string preferredBrowser = ObtenerNavegadorPreferido(rootDir);
            // A null result means none of the known browsers was found.
            if (!string.IsNullOrEmpty(preferredBrowser) && File.Exists(preferredBrowser))
            {
                ProcessStartInfo browserInfo = new ProcessStartInfo();
                browserInfo.FileName = preferredBrowser;
                // The URL is passed with --app, followed by the window flags chosen above.
                browserInfo.Arguments = "--app=" + finalAppUrl + " " + windowArgs;
                browserInfo.UseShellExecute = true;
                Process.Start(browserInfo);
            }
            else
            {
                // Fallback to default browser
                ProcessStartInfo fallbackInfo = new ProcessStartInfo();
                // The URL itself is handed to the shell, which opens the default handler; the
                // window flags are not applied on this path.
                fallbackInfo.FileName = finalAppUrl;
                fallbackInfo.UseShellExecute = true;
                Process.Start(fallbackInfo);
            }
        }

        /// <summary>
        /// Tries "sc start" with the given service name, then starts the executable through cmd.exe
        /// when it exists and no process with its file name is running. Errors from either attempt
        /// are ignored.
        /// </summary>
        private static void IniciarServicioOEjecutable(string nombreServicio, string rutaExe, string args, string workDir)
        {
            // Primero intentar iniciar por servicio de Windows (silencioso en sc.exe)
            if (!string.IsNullOrEmpty(nombreServicio))
            {
                try
                {
                    ProcessStartInfo sc = new ProcessStartInfo();
                    sc.FileName = "sc.exe";
                    sc.Arguments = "start " + nombreServicio;
                    sc.CreateNoWindow = true;
                    sc.UseShellExecute = false;
                    sc.WindowStyle = ProcessWindowStyle.Hidden;
                    Process p = Process.Start(sc);
                    // The launcher waits at most 1.5 s for sc and ignores its result. If the
                    // service's process is already up by then, the process-name check below skips
                    // the direct launch.
                    p.WaitForExit(1500);
                }
                catch { }
            }

            // Si el EXE existe, ejecutarlo de forma directa sin ventana usando cmd.exe /c start
            try
            {
                if (File.Exists(rutaExe))
                {
                    // GetProcessesByName expects the name without ".exe", so "httpd.exe" is
                    // checked as "httpd".
                    string fileName = Path.GetFileNameWithoutExtension(rutaExe);
                    if (Process.GetProcessesByName(fileName).Length == 0)
                    {
                        string runCmd = "\"" + rutaExe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
                        ProcessStartInfo cmdInfo = new ProcessStartInfo();
                        cmdInfo.FileName = "cmd.exe";
                        // start with an empty title and /b runs the program without a new window,
                        // and its standard streams go to NUL. cmd exits right after start, so the
                        // child keeps running on its own.
                        cmdInfo.Arguments = "/c start \"\" /b " + runCmd + " <NUL >NUL 2>&1";
                        cmdInfo.CreateNoWindow = true;
                        cmdInfo.UseShellExecute = false;
                        cmdInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        // If workDir is empty or does not exist, the executable's own folder is
                        // used.
                        cmdInfo.WorkingDirectory = (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) ? workDir : Path.GetDirectoryName(rutaExe);
                        Process.Start(cmdInfo);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only if a TCP connect completes within 400 ms. A refused connection signals
        /// the wait handle, but EndConnect then throws, and the catch returns false.
        /// </summary>
        private static bool PuertoAbierto(string host, int port)
        {
            try
            {
                using (TcpClient tc = new TcpClient())
                {
                    IAsyncResult result = tc.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(400);
                    if (success)
                    {
                        tc.EndConnect(result);
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the path of the browser named in browser.txt if it is installed. Otherwise it
        /// returns the first installed of Brave, Chrome and Edge, or null.
        /// </summary>
        private static string ObtenerNavegadorPreferido(string rootDir)
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string bravePath = Path.Combine(pf, "BraveSoftware\\Brave-Browser\\Application\\brave.exe");
            // Each path keeps its last candidate even when that is missing, which is why every
            // return below checks File.Exists again. Edge is searched in the x86 folder first, the
            // other two in Program Files first.
            if (!File.Exists(bravePath)) bravePath = Path.Combine(pf86, "BraveSoftware\\Brave-Browser\\Application\\brave.exe");
            if (!File.Exists(bravePath)) bravePath = Path.Combine(appDataLocal, "BraveSoftware\\Brave-Browser\\Application\\brave.exe");

            string chromePath = Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe");
            if (!File.Exists(chromePath)) chromePath = Path.Combine(pf86, "Google\\Chrome\\Application\\chrome.exe");
            if (!File.Exists(chromePath)) chromePath = Path.Combine(appDataLocal, "Google\\Chrome\\Application\\chrome.exe");

            string edgePath = Path.Combine(pf86, "Microsoft\\Edge\\Application\\msedge.exe");
            if (!File.Exists(edgePath)) edgePath = Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe");
            if (!File.Exists(edgePath)) edgePath = Path.Combine(appDataLocal, "Microsoft\\Edge\\Application\\msedge.exe");

            // 1. Custom Config file override
            string configBrowser = Path.Combine(rootDir, "storage", "config", "browser.txt");
            string selectedBrowserType = "";
            if (File.Exists(configBrowser))
            {
                try
                {
                    // The value is trimmed and lowercased, so "Chrome\n" becomes "chrome". An
                    // unknown value, or a named browser that is not installed, falls through to
                    // the default order.
                    selectedBrowserType = File.ReadAllText(configBrowser).Trim().ToLower();
                }
                catch { }
            }

            if (selectedBrowserType == "brave" && File.Exists(bravePath)) return bravePath;
            if (selectedBrowserType == "chrome" && File.Exists(chromePath)) return chromePath;
            if (selectedBrowserType == "msedge" && File.Exists(edgePath)) return edgePath;

            // 2. Default order: Brave -> Chrome -> Edge
            if (File.Exists(bravePath)) return bravePath;
            if (File.Exists(chromePath)) return chromePath;
            if (File.Exists(edgePath)) return edgePath;

            // Main treats null as "use the system default browser".
            return null;
        }
    }
}
