/*
 * Wraps one enabled flag that outside code can read but not change. The internal constructors
 * either leave it false or derive it from an integer through HasFlag(flags, 1), and Clone copies
 * it into a new instance.
 */
using System;
using static BitFlags.EnumBitHelper;

namespace ToggleModels;

[Serializable]
public class ToggleState : ICloneable
{
	private bool enabled;

	internal ToggleState()
	{
	}

	internal ToggleState(int flags)
	{
		SetEnabled(HasFlag(flags, 1));
	}

	[System.Runtime.CompilerServices.SpecialName]
	public bool GetEnabled()
	{
		return enabled;
	}

	[System.Runtime.CompilerServices.SpecialName]
	private void SetEnabled(bool value)
	{
		enabled = value;
	}

	public object Clone()
	{
		ToggleState clone = new ToggleState();
		clone.SetEnabled(GetEnabled());
		return clone;
	}
}
