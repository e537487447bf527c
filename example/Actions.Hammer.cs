// The player's Infinity Hammer (its stand-in, installed with --hammer): use the tool in hand at a spot on the
// ground, at the size it starts at or at a shape and size given.
using InfinityHammer;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        [Verb("hammer", ":hammer x z [circle r | square w | rectangle w d] [angle] - uses the tool in hand (tool NAME selects one)")]
        static void Hammer(string[] args)
        {
            if (!InfinityHammerStandIn.Installed) throw new System.ArgumentException("Infinity Hammer is not installed (start with --hammer)");
            if (InfinityHammerStandIn.Selected == null) throw new System.ArgumentException("no tool in hand - 'tool NAME' or the panel's hammer buttons pick one");
            Vector3 spot = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            // Without a shape the tool keeps whatever shape, size and angle it already holds,
            // because the four fields below are set only here.
            if (args.Length > 2)
            {
                string shape = args[2].ToLowerInvariant();
                if (shape != "circle" && shape != "square" && shape != "rectangle") throw new System.ArgumentException("the shape is circle, square or rectangle");
                float width = Num(args, 3, "a size");
                int next = 4;
                // Only a rectangle reads a depth, which moves the angle one place on: "rectangle 4
                // 6 45" gives width 4, depth 6, angle 45, while "square 4 30" gives depth 4, angle
                // 30.
                float depth = shape == "rectangle" ? Num(args, next++, "a depth") : width;
                // A missing angle means 0.
                float angle = args.Length > next ? Num(args, next, "an angle") : 0f;
                // The fields are assigned only after every argument has been read, so if reading
                // one throws, the earlier shape stays whole.
                InfinityHammerStandIn.Shape = shape;
                InfinityHammerStandIn.Width = width;
                InfinityHammerStandIn.Depth = depth;
                InfinityHammerStandIn.Angle = angle;
            }
            // Each command of the tool in hand is echoed as Fill renders it for this spot, before
            // Use runs.
            foreach (string command in InfinityHammerStandIn.Selected.Commands)
                Out("[hammer] " + InfinityHammerStandIn.Fill(command, spot));
            InfinityHammerStandIn.Use(spot);
        }
    }
}
