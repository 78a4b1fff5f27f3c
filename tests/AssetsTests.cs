/*
 * Checks the object rig against a parent that is moved, turned a quarter about Y and scaled by 2:
 * after one frame the child must hang under that parent while its world position stays at (1, 2,
 * 3) to within 1e-4.
 */
using UnityEngine;
using Xunit;

namespace TheGreatGame.Tests;

[Collection("Engine")]
public class AssetsTests
{
    [Fact]
    public void ObjectRigParentsTheChildWithoutMovingIt()
    {
        var parent = new GameObject("parent");
        parent.transform.position = new Vector3(10f, 0f, 5f);
        parent.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        parent.transform.localScale = new Vector3(2f, 2f, 2f);
        var child = new GameObject("child");
        child.transform.position = new Vector3(1f, 2f, 3f);
        var rig = new GameObject("rig").AddComponent<ObjectRig>();
        rig.childObj = child;
        rig.parentObj = parent;

        PlayerLoop.RunFrame(1f / 60f);

        Assert.Same(parent.transform, child.transform.parent);
        Assert.True(Vector3.Distance(new Vector3(1f, 2f, 3f), child.transform.position) < 1e-4f);
        UnityEngine.Object.Destroy(parent);
        UnityEngine.Object.Destroy(rig.gameObject);
    }
}
