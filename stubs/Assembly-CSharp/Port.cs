// Stand-in for the game's Port, Recovery and RecoveryPort: ports register themselves by index when they start, and a
// recovery port (where a lost player is brought back) registers under its parent port's index.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Port : MonoBehaviour
{
    // Every started port, at its portIndex; slots without a port are null.
    public static Port[] ports = new Port[0];

    public int portIndex;
    public string portName;
    // The island the port belongs to.
    public Transform island;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (portIndex >= ports.Length) Array.Resize(ref ports, portIndex + 1);
        ports[portIndex] = this;
    }

    public string GetPortName()
    {
        return portName;
    }
}

public class Recovery
{
    // Recovery ports by the index of the port they belong to.
    public static RecoveryPort[] recoveryPorts = new RecoveryPort[0];

    public static RecoveryPort GetPort(int portIndex)
    {
        return portIndex >= 0 && portIndex < recoveryPorts.Length ? recoveryPorts[portIndex] : null;
    }
}

public class RecoveryPort : MonoBehaviour
{
    public Port parentPort;

    void Start()
    {
        if (parentPort == null) return;
        int index = parentPort.portIndex;
        if (index >= Recovery.recoveryPorts.Length) Array.Resize(ref Recovery.recoveryPorts, index + 1);
        Recovery.recoveryPorts[index] = this;
    }
}
