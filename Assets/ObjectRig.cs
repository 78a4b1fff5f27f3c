using UnityEngine;

// This script allows you to parent an object to another object without moving the child.
public class ObjectRig : MonoBehaviour
{
    public GameObject childObj;
    public GameObject parentObj;

    void Start ()
    {
        // Assigning parent keeps the child's world position, rotation and scale unchanged.
        childObj.transform.parent = parentObj.transform;
    }
}
