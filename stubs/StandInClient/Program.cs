// Stand-in for the bundled BBT client, a Java program that cannot be had here. It writes one line to
// client-started.txt in its working directory, so a run can see that the bootstrap started it.
using System;
using System.IO;

internal static class StandInClient
{
    private static void Main() { File.AppendAllText("client-started.txt", "started " + DateTime.UtcNow.ToString("O") + Environment.NewLine); }
}
