/*
 * Defines the simulator's shared callback signatures for received data and device switches, plus
 * simulation-type and run-state enums.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using PacketDotNet;

namespace Nemesis
{
	/// <summary>
	/// Handlers get the simulator device's integer id.
	/// </summary>
	public delegate void DataReceivedEventHandler(int simulatorDeviceId, ReceivedDataEventArgs e);

	[Flags]
	public enum SimulationTypes
	{
		Protocol,
		Trace
	}

	public delegate void DeviceSwitchEventHandler(int simulatorDeviceId);

	public enum SimulatorState
	{
		Idle,
		Run
	}
}
