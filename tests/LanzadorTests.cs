/*
 * Each test runs the launcher executable as a separate process and judges it from outside. Lay
 * builds a new temporary folder holding a copy of the launcher and the chosen files. Run starts
 * the launcher there and returns its exit code and everything it and the program it started
 * printed. Each test then checks the exit code, that printed text, or the
 * error-inicio-ClipFever.txt file the launcher leaves in its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LanzadorTests
{
    /// <summary>
    /// The test output folder, where the launcher and any program copied by file name are taken
    /// from.
    /// </summary>
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Makes a fresh folder holding the launcher and the given files: a stand-in from beside the
    /// tests where one has that name, an empty file otherwise; a name ending in / is a folder.
    /// </summary>
    private static string Lay(params string[] files)
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(root);
        File.Copy(Path.Combine(Here, "LanzadorClipFever.exe"), Path.Combine(root, "LanzadorClipFever.exe"));
        foreach (string file in files)
        {
            string path = Path.Combine(root, file);
            // For an entry like "work/", the directory name is the entry itself, so this call
            // alone creates that folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only the last name counts, so "outputs/ClipFever-1.1/ClipFever.exe" receives the
            // runnable ClipFever.exe from beside the tests.
            string stub = Path.Combine(Here, Path.GetFileName(file));
            if (File.Exists(stub))
            {
                File.Copy(stub, path);
            }
            else if (!file.EndsWith("/"))
            {
                File.WriteAllText(path, "");
            }
        }

        return root;
    }

    /// <summary>
    /// Runs the launcher in its folder and returns its exit code, with what it and the program it
    /// started printed.
    /// </summary>
    private static int Run(string root, string arguments, out string output)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "LanzadorClipFever.exe"), arguments);
        info.WorkingDirectory = root;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process process = Process.Start(info))
        {
            // Waits at most 60 seconds so a hung launcher cannot stall the test run.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
            }

            output = process.StandardOutput.ReadToEnd();
            // The wait with no limit, after reading, lets the redirected output finish before
            // ExitCode is read.
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Theory]
    [InlineData("datos.txt", 0)]
    [InlineData("falta.txt", 1)]
    public void CheckModeRunsTheNewestBuildAndReturnsItsExitCode(string file, int expected)
    {
        // Two builds are present and 1.1 must be chosen; datos.txt exists, so the program exits 0,
        // while falta.txt is absent and gives 1.
        string root = Lay("outputs/ClipFever-1.0/ClipFever.exe", "outputs/ClipFever-1.1/ClipFever.exe", "runtime/python/python.exe", "preparar.py", "work/", "datos.txt");
        string output;
        Assert.Equal(expected, Run(root, "--comprobar " + file, out output));
        Assert.Contains("ClipFever-1.1", output);
        Assert.Contains("--smoke --verify " + Path.Combine(root, file), output);
    }

    [Fact]
    public void NormalStartRunsTheBundleInTheSubfolderWithoutPython()
    {
        // No runtime or preparar.py is present, so starting succeeds only if preparation is
        // skipped.
        string root = Lay("ClipFever/outputs/ClipFever-1.0/ClipFever.exe");
        string output;
        Assert.Equal(0, Run(root, "", out output));
        Assert.Contains(Path.Combine(root, "ClipFever", "outputs", "ClipFever-1.0"), output);
    }

    [Fact]
    public void CheckModeWithoutBundleFailsWithTheNotFoundMessage()
    {
        string root = Lay();
        string output;
        Assert.Equal(1, Run(root, "--comprobar datos.txt", out output));
        Assert.Contains("No se encontró la carpeta completa", File.ReadAllText(Path.Combine(root, "error-inicio-ClipFever.txt")));
    }

    /// <summary>
    /// Missing runtime, missing script, and a script exiting 3 after writing to both streams.
    /// </summary>
    [Theory]
    [InlineData("paquete.json", null, "Falta runtime")]
    [InlineData("runtime/python/python.exe", null, "Falta preparar.py")]
    [InlineData("runtime/python/python.exe", "import sys\nprint('salida')\nsys.stderr.write('fallo')\nsys.exit(3)\n", "salida", "fallo")]
    public void PreparationFailuresStopTheLaunch(string file, string script, params string[] expected)
    {
        string root = Lay("outputs/ClipFever-1.1/ClipFever.exe", file);
        if (script != null)
        {
            File.WriteAllText(Path.Combine(root, "preparar.py"), script);
        }

        string output;
        Assert.Equal(1, Run(root, "--comprobar datos.txt", out output));
        // No "--smoke" in the output shows ClipFever was never started.
        Assert.DoesNotContain("--smoke", output);
        string error = File.ReadAllText(Path.Combine(root, "error-inicio-ClipFever.txt"));
        foreach (string text in expected)
        {
            Assert.Contains(text, error);
        }
    }
}
