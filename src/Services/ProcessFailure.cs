/*
 * Reports which of two processes has exited, checking the core before the helper, along with its
 * exit code when it can be read. Query errors are swallowed: a failing HasExited yields null, and
 * an unreadable exit code leaves ExitCode null.
 */
using System.Diagnostics;

namespace PeldaRel.Services;

// Снимок завершения несет только диагностический идентификатор и код выхода, не перехваченный вывод процесса.
internal sealed record ProcessFailure(DiagnosticComponent Component, int? ExitCode)
{
    internal static ProcessFailure Capture(Process core, Process helper)
        => Read(core, DiagnosticComponent.SING_BOX) ?? Read(helper, DiagnosticComponent.HELPER);

    private static ProcessFailure Read(Process process, DiagnosticComponent component)
    {
        if (process is null) return null;
        try
        {
            if (!process.HasExited) return null;
            int? exit = null;
            try { exit = process.ExitCode; } catch { }
            return new ProcessFailure(component, exit);
        }
        catch { return null; }
    }
}
