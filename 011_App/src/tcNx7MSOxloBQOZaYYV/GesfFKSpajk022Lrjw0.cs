/*
 * Holds 46 independent true/false flags in one serializable object and lets callers read, set and
 * copy them. Each flag lives in its own private field, reached only through a matching Get and Set
 * method pair that neither checks nor reacts to the value. Clone builds a new instance and copies
 * every flag one by one through those same accessors, so the copy shares no state with its source.
 * No call order is required, and a fresh instance starts with every flag false.
 */
using System;

namespace tcNx7MSOxloBQOZaYYV
{
    /// <summary>
    /// Marking the class serializable lets formatter-based serialization write out the private
    /// fields by name, so renaming, removing or reordering these fields can change or break
    /// previously saved data. The class is sealed, so Clone creating exactly this type always
    /// yields an object of the same runtime type as the source.
    /// </summary>
    [Serializable]
    public sealed class GesfFKSpajk022Lrjw0 : ICloneable
    {
        /// <summary>
        /// Every flag is a plain bool with no initializer, so each starts false until its setter is
        /// called; nothing ties one flag to another.
        /// </summary>
        private bool _option01;
	private bool _option02;
	private bool _option03;
	private bool _option04;
	private bool _option05;
	private bool _option06;
	private bool _option07;
	private bool _option08;
	private bool _option09;
	private bool _option10;
	private bool _option11;
	private bool _option12;
	private bool _option13;
	private bool _option14;
	private bool _option15;
	private bool _option16;
	private bool _option17;
	private bool _option18;
	private bool _option19;
	private bool _option20;
	private bool _option21;
	private bool _option22;
	private bool _option23;
	private bool _option24;
	private bool _option25;
	private bool _option26;
	private bool _option27;
	private bool _option28;
	private bool _option29;
	private bool _option30;
	private bool _option31;
	private bool _option32;
	private bool _option33;
	private bool _option34;
	private bool _option35;
	private bool _option36;
	private bool _option37;
	private bool _option38;
	private bool _option39;
	private bool _option40;
	private bool _option41;
	private bool _option42;
	private bool _option43;
	private bool _option44;
	private bool _option45;
	private bool _option46;

	/// <summary>
	/// Returns the stored flag as it stands; a flag never set reads false.
	/// </summary>
	public bool GetOption01()
		{
			return _option01;
		}

	/// <summary>
	/// Overwrites the flag unconditionally; setting the same value twice has no further effect and
	/// no other flag changes.
	/// </summary>
	public void SetOption01(bool value)
		{
			_option01 = value;
		}

	public bool GetOption02()
		{
			return _option02;
		}

	public void SetOption02(bool value)
		{
			_option02 = value;
		}

	public bool GetOption03()
		{
			return _option03;
		}

	public void SetOption03(bool value)
		{
			_option03 = value;
		}

	public bool GetOption04()
		{
			return _option04;
		}

	public void SetOption04(bool value)
		{
			_option04 = value;
		}

	public bool GetOption05()
		{
			return _option05;
		}

	public void SetOption05(bool value)
		{
			_option05 = value;
		}

	public bool GetOption06()
		{
			return _option06;
		}

	public void SetOption06(bool value)
		{
			_option06 = value;
		}

	public bool GetOption07()
		{
			return _option07;
		}

	public void SetOption07(bool value)
		{
			_option07 = value;
		}

	public bool GetOption08()
		{
			return _option08;
		}

	public void SetOption08(bool value)
		{
			_option08 = value;
		}

	public bool GetOption09()
		{
			return _option09;
		}

	public void SetOption09(bool value)
		{
			_option09 = value;
		}

	public bool GetOption10()
		{
			return _option10;
		}

	public void SetOption10(bool value)
		{
			_option10 = value;
		}

	public bool GetOption11()
		{
			return _option11;
		}

	public void SetOption11(bool value)
		{
			_option11 = value;
		}

	public bool GetOption12()
		{
			return _option12;
		}

	public void SetOption12(bool value)
		{
			_option12 = value;
		}

	public bool GetOption13()
		{
			return _option13;
		}

	public void SetOption13(bool value)
		{
			_option13 = value;
		}

	public bool GetOption14()
		{
			return _option14;
		}

	public void SetOption14(bool value)
		{
			_option14 = value;
		}

	public bool GetOption15()
		{
			return _option15;
		}

	public void SetOption15(bool value)
		{
			_option15 = value;
		}

	public bool GetOption16()
		{
			return _option16;
		}

	public void SetOption16(bool value)
		{
			_option16 = value;
		}

	public bool GetOption17()
		{
			return _option17;
		}

	public void SetOption17(bool value)
		{
			_option17 = value;
		}

	public bool GetOption18()
		{
			return _option18;
		}

	public void SetOption18(bool value)
		{
			_option18 = value;
		}

	public bool GetOption19()
		{
			return _option19;
		}

	public void SetOption19(bool value)
		{
			_option19 = value;
		}

	/// <summary>
	/// The accessor pairs all follow the same pattern: each getter reads exactly one field and each
	/// setter writes exactly that field, so a mismatch in numbering here would silently move a
	/// value between flags in Clone.
	/// </summary>
	public bool GetOption20()
		{
			return _option20;
		}

	public void SetOption20(bool value)
		{
			_option20 = value;
		}

	public bool GetOption21()
		{
			return _option21;
		}

	public void SetOption21(bool value)
		{
			_option21 = value;
		}

	public bool GetOption22()
		{
			return _option22;
		}

	public void SetOption22(bool value)
		{
			_option22 = value;
		}

	public bool GetOption23()
		{
			return _option23;
		}

	public void SetOption23(bool value)
		{
			_option23 = value;
		}

	public bool GetOption24()
		{
			return _option24;
		}

	public void SetOption24(bool value)
		{
			_option24 = value;
		}

	public bool GetOption25()
		{
			return _option25;
		}

	public void SetOption25(bool value)
		{
			_option25 = value;
		}

	public bool GetOption26()
		{
			return _option26;
		}

	public void SetOption26(bool value)
		{
			_option26 = value;
		}

	public bool GetOption27()
		{
			return _option27;
		}

	public void SetOption27(bool value)
		{
			_option27 = value;
		}

	public bool GetOption28()
		{
			return _option28;
		}

	public void SetOption28(bool value)
		{
			_option28 = value;
		}

	public bool GetOption29()
		{
			return _option29;
		}

	public void SetOption29(bool value)
		{
			_option29 = value;
		}

	public bool GetOption30()
		{
			return _option30;
		}

	public void SetOption30(bool value)
		{
			_option30 = value;
		}

	public bool GetOption31()
		{
			return _option31;
		}

	public void SetOption31(bool value)
		{
			_option31 = value;
		}

	public bool GetOption32()
		{
			return _option32;
		}

	public void SetOption32(bool value)
		{
			_option32 = value;
		}

	public bool GetOption33()
		{
			return _option33;
		}

	public void SetOption33(bool value)
		{
			_option33 = value;
		}

	public bool GetOption34()
		{
			return _option34;
		}

	public void SetOption34(bool value)
		{
			_option34 = value;
		}

	public bool GetOption35()
		{
			return _option35;
		}

	public void SetOption35(bool value)
		{
			_option35 = value;
		}

	public bool GetOption36()
		{
			return _option36;
		}

	public void SetOption36(bool value)
		{
			_option36 = value;
		}

	public bool GetOption37()
		{
			return _option37;
		}

	public void SetOption37(bool value)
		{
			_option37 = value;
		}

	public bool GetOption38()
		{
			return _option38;
		}

	public void SetOption38(bool value)
		{
			_option38 = value;
		}

	public bool GetOption39()
		{
			return _option39;
		}

	public void SetOption39(bool value)
		{
			_option39 = value;
		}

	public bool GetOption40()
		{
			return _option40;
		}

	public void SetOption40(bool value)
		{
			_option40 = value;
		}

	public bool GetOption41()
		{
			return _option41;
		}

	public void SetOption41(bool value)
		{
			_option41 = value;
		}

	public bool GetOption42()
		{
			return _option42;
		}

	public void SetOption42(bool value)
		{
			_option42 = value;
		}

	public bool GetOption43()
		{
			return _option43;
		}

	public void SetOption43(bool value)
		{
			_option43 = value;
		}

	public bool GetOption44()
		{
			return _option44;
		}

	public void SetOption44(bool value)
		{
			_option44 = value;
		}

	public bool GetOption45()
		{
			return _option45;
		}

	public void SetOption45(bool value)
		{
			_option45 = value;
		}

	/// <summary>
	/// Last getter in the sequence; adding a new flag means adding a field, a getter, a setter and
	/// a line in Clone.
	/// </summary>
	public bool GetOption46()
		{
			return _option46;
		}

	/// <summary>
	/// Setter for the final flag, written last by Clone.
	/// </summary>
	public void SetOption46(bool value)
		{
			_option46 = value;
		}

	/// <summary>
	/// Returns object to satisfy ICloneable, so callers must cast the result back to this class.
	/// Because every field is a bool value type, the copy is fully independent: changing a flag on
	/// either instance afterwards never affects the other.
	/// </summary>
	public object Clone()
		{
			// The new instance starts with all flags false, so any flag left out of the copy steps
			// below would read false on the copy regardless of the source.
			GesfFKSpajk022Lrjw0 copy = new GesfFKSpajk022Lrjw0();
			// Each step reads one flag from this instance and writes it into the same-numbered
			// flag of the copy; for example, if the source has flag 1 true and flag 2 false, the
			// copy ends with the same two values.
			copy.SetOption01(GetOption01());
			copy.SetOption02(GetOption02());
			copy.SetOption03(GetOption03());
			copy.SetOption04(GetOption04());
			copy.SetOption05(GetOption05());
			copy.SetOption06(GetOption06());
			copy.SetOption07(GetOption07());
			copy.SetOption08(GetOption08());
			copy.SetOption09(GetOption09());
			copy.SetOption10(GetOption10());
			copy.SetOption11(GetOption11());
			copy.SetOption12(GetOption12());
			copy.SetOption13(GetOption13());
			copy.SetOption14(GetOption14());
			copy.SetOption15(GetOption15());
			copy.SetOption16(GetOption16());
			copy.SetOption17(GetOption17());
			copy.SetOption18(GetOption18());
			copy.SetOption19(GetOption19());
			copy.SetOption20(GetOption20());
			copy.SetOption21(GetOption21());
			copy.SetOption22(GetOption22());
			copy.SetOption23(GetOption23());
			copy.SetOption24(GetOption24());
			copy.SetOption25(GetOption25());
			copy.SetOption26(GetOption26());
			copy.SetOption27(GetOption27());
			copy.SetOption28(GetOption28());
			copy.SetOption29(GetOption29());
			copy.SetOption30(GetOption30());
			copy.SetOption31(GetOption31());
			copy.SetOption32(GetOption32());
			copy.SetOption33(GetOption33());
			copy.SetOption34(GetOption34());
			copy.SetOption35(GetOption35());
			copy.SetOption36(GetOption36());
			copy.SetOption37(GetOption37());
			copy.SetOption38(GetOption38());
			copy.SetOption39(GetOption39());
			copy.SetOption40(GetOption40());
			copy.SetOption41(GetOption41());
			copy.SetOption42(GetOption42());
			copy.SetOption43(GetOption43());
			copy.SetOption44(GetOption44());
			copy.SetOption45(GetOption45());
			// This is the final copy step and must stay paired with the last field; a flag added
			// above without a matching line here would not carry over.
			copy.SetOption46(GetOption46());
			// The fully populated copy is returned as object; the source instance itself is left
			// unchanged by the whole method.
			return copy;
		}
	}
}
