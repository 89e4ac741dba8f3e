// The host's building line: "raid X Z R DMG", other players hitting every building piece within R m of
// X Z with DMG blunt damage (through the pieces' own damage call, so collapse and its effects follow).
using System.Linq;
using UnityEngine;

public static partial class Program
{
    static partial void BuildingCommand(string[] w, ref bool handled)
    {
        if (handled || w[0] != "raid") return;
        handled = true;
        Vector3 c = Ground(w[1], w[2]);
        float r = Server.F(w[3]);
        var hit = WearNTear.GetAllInstances().Where(p => p != null && Utils.DistanceXZ(p.transform.position, c) <= r).ToList();
        foreach (var p in hit)
        {
            var h = new HitData { m_point = p.transform.position, m_toolTier = 100 };
            h.m_damage.m_blunt = Server.F(w[4]);
            p.Damage(h);
        }
        System.Console.Out.WriteLine("[host] raid: " + hit.Count + " pieces hit");
    }
}
