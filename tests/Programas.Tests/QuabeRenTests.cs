using System.IO;
using System.Linq;
using Xunit;
using static Programas.Tests.Proceso;

namespace Programas.Tests
{
    // QuabeRen.exe bajo mono en el Windows de prueba de stubs/windows-host.sh.
    public class QuabeRenTests
    {
        private const string App = "/htdocs/quaroza-restaurant";

        // Devuelve la carpeta del host y el registro de los sustitutos, una llamada por linea.
        private static (string Host, string Registro) Lanzar(string preparar, params string[] args)
        {
            // Splitting at the first newline only keeps the rest of the log whole. Output without
            // a newline would leave no second element, and the index would throw.
            string[] lineas = Ejecutar("bash", preparar, new[] { "stubs/windows-host.sh" }.Concat(args).ToArray()).Salida.Split('\n', 2);
            return (lineas[0], lineas[1]);
        }

        [Fact]
        public void SinArgumentosArrancaTodoYAbreLaApp()
        {
            var (host, registro) = Lanzar(null);
            string app = host + App;

            Assert.Contains($"sc.exe [{host}] start Apache2.4\n", registro);
            Assert.Contains($@"cmd.exe [{host}/C:\xampp] /c start  /b C:\xampp/apache/bin/httpd.exe -d C:\xampp/apache <NUL >NUL 2>&1", registro);
            Assert.Contains($"sc.exe [{host}] start MySQL\n", registro);
            Assert.Contains($@"cmd.exe [{host}/C:\xampp] /c start  /b C:\xampp/mysql/bin/mysqld.exe --defaults-file=C:\xampp/mysql/bin/my.ini --standalone <NUL >NUL 2>&1", registro);
            // The tunnel line expects the token tok123. SinTokenNoArrancaElTunel shows it only
            // appears while tunnel_master.token exists.
            Assert.Contains($"cmd.exe [{app}] /c start  /b {app}/bin/cloudflared.exe tunnel --no-autoupdate --logfile {app}/storage/logs/cloudflared.log run --token tok123 <NUL", registro);
            Assert.Contains($"php.exe [{host}] {app}/database/migrate.php\n", registro);
            Assert.Contains($"brave.exe [{host}] --app=http://localhost/quaroza-restaurant/ --kiosk-printing\n", registro);
            Assert.DoesNotContain("chrome.exe", registro);
            // A normal launch must not leave the .servicios_detenidos marker behind.
            Assert.False(File.Exists(app + "/storage/locks/.servicios_detenidos"));
            // After the launch no cloudflared.log remains, and cloudflared.log.old must be exactly
            // 6 << 20 = 6,291,456 bytes.
            Assert.False(File.Exists(app + "/storage/logs/cloudflared.log"));
            Assert.Equal(6 << 20, new FileInfo(app + "/storage/logs/cloudflared.log.old").Length);
        }

        [Theory]
        [InlineData("Panel", "--app=http://localhost/quaroza-restaurant/panel.html --window-size=1120,800 --window-position=center")]
        [InlineData("planes", "--app=http://localhost/licencias-quaroza/ --window-size=1280,820 --window-position=center")]
        [InlineData("remoto", "--app=http://localhost/quaroza-restaurant/ --kiosk-printing")]
        public void CadaModoAbreSuPagina(string modo, string navegador)
        {
            var (host, registro) = Lanzar(null, modo);

            Assert.Contains($"brave.exe [{host}] {navegador}\n", registro);
        }

        [Fact]
        public void BrowserTxtEligeElNavegador()
        {
            // echo writes "Chrome" and a newline to browser.txt. That must select chrome.exe and
            // leave brave.exe unused.
            var (host, registro) = Lanzar("echo Chrome > htdocs/quaroza-restaurant/storage/config/browser.txt");

            Assert.Contains($"chrome.exe [{host}] --app=http://localhost/quaroza-restaurant/ --kiosk-printing\n", registro);
            Assert.DoesNotContain("brave.exe", registro);
        }

        [Fact]
        public void SinTokenNoArrancaElTunel()
        {
            // Removing the token file skips only the tunnel. The browser must still open.
            var (_, registro) = Lanzar("rm htdocs/quaroza-restaurant/storage/config/tunnel_master.token");

            Assert.DoesNotContain("cloudflared.exe", registro);
            Assert.Contains("brave.exe", registro);
        }
    }
}
