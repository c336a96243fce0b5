using System;
using UnityEngine;

namespace Ixvomex
{
    /// <summary>
    /// Attribute to make a field readonly in the Unity Inspector
    /// </summary>
    public class ReadOnlyAttribute : PropertyAttribute { }
}
