// The host's lines for the cinema, spawn guard and sleep jobs: "player" (the local player's state),
// "pvp 0|1" (the PvP switch of the game's interface) and "tod FRACTION" (set the time of day).
using System.Globalization;
using UnityEngine;

public static partial class Program
{
    static partial void CinemaCommand(string[] w, ref bool handled)
    {
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "player":
                System.Console.Out.WriteLine(me == null ? "[host] player: none" : "[host] player: " + me.transform.position.ToString("F0") + " health " + me.GetHealth().ToString("0")
                    + " god " + me.InGodMode() + " ghost " + me.InGhostMode() + " fly " + me.IsDebugFlying() + " pvp " + me.IsPVPEnabled());
                handled = true; break;
            case "pvp": // the interface's PvP switch: only when switching is allowed
                if (me.CanSwitchPVP()) me.SetPVP(w[1] == "1");
                System.Console.Out.WriteLine("[host] pvp: " + me.IsPVPEnabled());
                handled = true; break;
            case "tod": // tod FRACTION: the time of day of the current day (0.25 morning, 0.5 noon, 0.75 night)
                EnvMan env = EnvMan.instance;
                env.TotalSeconds = (env.GetDay() + Server.F(w[1])) * (double)env.m_dayLengthSec;
                System.Console.Out.WriteLine("[host] day " + env.GetDay() + " time " + env.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture));
                handled = true; break;
        }
    }
}
