/*
 * Stand-in for the game client (Main.exe) that the launcher's Play button starts, used by the
 * launcher's tests and local runs. When ELNOLIX_GAME_EXIT holds a number it exits at once with that
 * code, as a client that fails on start does; otherwise it keeps running until it is ended.
 */
using System;
using System.Threading;

public static class GameClientStandIn
{
    public static int Main()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("ELNOLIX_GAME_EXIT"), out int code)) return code;
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
