#:project ../TheGreatGame.Client/TheGreatGame.Client.csproj
// An example of Assets' ObjectRig (job 35): it does the host's part that a Unity scene would, and no more.
// It makes a parent (moved, turned, scaled), a child and a rig with its two fields set, runs one frame of the
// engine stand-in's PlayerLoop (the engine calls Start), and prints where the child now stands.
// Run: dotnet run examples/ObjectRig.cs
using UnityEngine;

var parent = new GameObject("Parent");
parent.transform.position = new Vector3(10f, 0f, 5f);
parent.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
parent.transform.localScale = new Vector3(2f, 2f, 2f);
var child = new GameObject("Child");
child.transform.position = new Vector3(1f, 2f, 3f);
var rig = new GameObject("Rig").AddComponent<ObjectRig>();
// Both fields are set before the frame, because Start runs inside RunFrame and reads them.
rig.childObj = child;
rig.parentObj = parent;
Console.WriteLine($"before: parent {child.transform.parent?.gameObject.name ?? "none"}, world {child.transform.position}");

// One frame at 60 fps. The parent's move, turn and scale show up in the child's local position
// afterwards.
PlayerLoop.RunFrame(1f / 60f);

Console.WriteLine($"after:  parent {child.transform.parent?.gameObject.name ?? "none"}, world {child.transform.position}, local {child.transform.localPosition}");
