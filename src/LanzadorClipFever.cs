/*
 * Starts a packaged desktop program. It finds the install folder, which is the launcher's own
 * folder, a ClipFever subfolder of it, or a folder the user picks. If the bundled Python
 * interpreter is present, it runs the preparation script, then starts the program's executable.
 * Called as "--comprobar <path>", it runs without dialogs, passes the path to the program with
 * smoke and verify flags, and returns that process's exit code. Any failure is logged beside the
 * launcher and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class LanzadorClipFever
{
    /// <summary>
    /// Embedded quotes are not escaped, so the result only keeps plain paths with spaces as one
    /// argument.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value + "\"";
    }

    private static string Target(string root)
    {
        // Prefers the 1.1 build. The 1.0 path is returned without checking that it exists, so
        // callers test the result with File.Exists.
        string current = Path.Combine(root, "outputs", "ClipFever-1.1", "ClipFever.exe");
        return File.Exists(current) ? current : Path.Combine(root, "outputs", "ClipFever-1.0", "ClipFever.exe");
    }

    /// <summary>
    /// Returns null only when the user cancels the dialog. In checking mode it never shows a dialog
    /// and throws instead.
    /// </summary>
    private static string FindRoot(bool checking)
    {
        string candidate = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Target(candidate)))
        {
            return candidate;
        }

        string embedded = Path.Combine(candidate, "ClipFever");
        if (File.Exists(Target(embedded)))
        {
            return embedded;
        }

        if (checking)
        {
            throw new IOException("No se encontró la carpeta completa de ClipFever junto al lanzador.");
        }

        using (FolderBrowserDialog browser = new FolderBrowserDialog())
        {
            browser.Description = "Selecciona la carpeta ClipFever que extrajiste. Debe contener las carpetas outputs, runtime y work.";
            browser.ShowNewFolderButton = false;
            if (browser.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            candidate = browser.SelectedPath;
            // Accepts either the extracted folder itself or a parent that holds a ClipFever
            // subfolder.
            if (!File.Exists(Target(candidate)) && File.Exists(Target(Path.Combine(candidate, "ClipFever"))))
            {
                candidate = Path.Combine(candidate, "ClipFever");
            }

            if (!File.Exists(Target(candidate)))
            {
                throw new IOException("Esa carpeta no contiene el programa completo. Selecciona la carpeta ClipFever extraída del ZIP.");
            }

            return candidate;
        }
    }

    private static void Prepare(string root)
    {
        string python = Path.Combine(root, "runtime", "python", "python.exe");
        string prepare = Path.Combine(root, "preparar.py");
        if (!File.Exists(python))
        {
            // A missing interpreter is fatal only when paquete.json is present. Otherwise
            // preparation is skipped silently.
            if (File.Exists(Path.Combine(root, "paquete.json")))
            {
                throw new IOException("Falta runtime\\python\\python.exe. Extrae todas las carpetas del ZIP.");
            }

            return;
        }

        if (!File.Exists(prepare))
        {
            throw new IOException("Falta preparar.py. Conserva juntos los archivos del programa.");
        }

        ProcessStartInfo info = new ProcessStartInfo(python, "-B " + Quote(prepare));
        info.WorkingDirectory = root;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        // Dropping these variables keeps an outside Python setup from redirecting the bundled
        // interpreter's standard library and imports.
        info.EnvironmentVariables.Remove("PYTHONHOME");
        info.EnvironmentVariables.Remove("PYTHONPATH");

        StringBuilder output = new StringBuilder();
        using (Process process = new Process())
        {
            process.StartInfo = info;
            // Both streams feed one buffer under a lock, because the handlers can run on different
            // threads.
            process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Because output is read asynchronously, a full pipe cannot block the child. The
            // parameterless wait also lets the redirected streams drain before ExitCode is read.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // The combined script output becomes the message that Main shows to the user.
                throw new IOException(output.ToString());
            }
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Checking mode needs exactly two arguments. Anything else means a normal interactive
        // launch.
        bool checking = args.Length == 2 && args[0] == "--comprobar";
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            string root = FindRoot(checking);
            if (root == null)
            {
                // Cancelling the folder dialog counts as success.
                return 0;
            }

            Prepare(root);
            ProcessStartInfo app = new ProcessStartInfo(Target(root));
            app.WorkingDirectory = root;
            app.UseShellExecute = false;
            if (checking)
            {
                // The path is resolved against the launcher's current directory, not the program's
                // working directory root.
                app.Arguments = "--smoke --verify " + Quote(Path.GetFullPath(args[1]));
                app.CreateNoWindow = true;
                using (Process process = Process.Start(app))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }

            // A normal launch does not wait. The launcher exits with 0 as soon as the program
            // starts.
            Process.Start(app);
            return 0;
        }
        catch (Exception error)
        {
            try
            {
                // A failure to write the log is swallowed, so the original error still reaches the
                // message box and the exit code.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error-inicio-ClipFever.txt"), error.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
            if (!checking)
            {
                MessageBox.Show("No se pudo abrir ClipFever.\n\n" + error.Message, "ClipFever", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
