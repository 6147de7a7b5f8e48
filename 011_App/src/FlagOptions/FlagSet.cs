/*
 * Holds forty-six independent on/off values in a serializable object, each read and written
 * through its own Get/Set method pair. There is no validation, no event and no link between flags,
 * so the accessors can be called in any order. Clone builds a separate instance and copies every
 * flag across through those same accessors. The copy and the original then share no state, because
 * every field is a plain bool.
 */
using System;
using System.ComponentModel.Design;

namespace FlagOptions
{
    /// <summary>
    /// Under serializers that honour this attribute, such as BinaryFormatter, every private field
    /// below is written by name. Renaming, removing or retyping a field can therefore stop older
    /// serialized data from loading back in.
    /// </summary>
    [Serializable]
    public sealed class FlagSet : ICloneable
    {
        /// <summary>
        /// No constructor sets these fields, so a new FlagSet starts with all forty-six flags false
        /// until a setter runs. Each field is read or written only by its own accessor pair and by
        /// Clone through those accessors.
        /// </summary>
        bool flag01;
        bool flag02;
        bool flag03;
        bool flag04;
        bool flag05;
        bool flag06;
        bool flag07;
        bool flag08;
        bool flag09;
        bool flag10;
        bool flag11;
        bool flag12;
        bool flag13;
        bool flag14;
        bool flag15;
        bool flag16;
        bool flag17;
        bool flag18;
        bool flag19;
        bool flag20;
        bool flag21;
        bool flag22;
        bool flag23;
        bool flag24;
        bool flag25;
        bool flag26;
        bool flag27;
        bool flag28;
        bool flag29;
        bool flag30;
        bool flag31;
        bool flag32;
        bool flag33;
        bool flag34;
        bool flag35;
        bool flag36;
        bool flag37;
        bool flag38;
        bool flag39;
        bool flag40;
        bool flag41;
        bool flag42;
        bool flag43;
        bool flag44;
        bool flag45;
        bool flag46;
        /// <summary>
        /// Each getter returns its field as stored, with no computed or default logic. A flag that
        /// was never set reads false.
        /// </summary>
        public bool GetFlag01()
        {
            return flag01;
        }

        /// <summary>
        /// Setters overwrite without comparing to the current value. Setting true twice leaves the
        /// flag true, and nothing outside this object is notified.
        /// </summary>
        public void SetFlag01(bool value)
        {
            flag01 = value;
        }

        public bool GetFlag02()
        {
            return flag02;
        }

        public void SetFlag02(bool value)
        {
            flag02 = value;
        }

        public bool GetFlag03()
        {
            return flag03;
        }

        public void SetFlag03(bool value)
        {
            flag03 = value;
        }

        public bool GetFlag04()
        {
            return flag04;
        }

        public void SetFlag04(bool value)
        {
            flag04 = value;
        }

        public bool GetFlag05()
        {
            return flag05;
        }

        public void SetFlag05(bool value)
        {
            flag05 = value;
        }

        public bool GetFlag06()
        {
            return flag06;
        }

        public void SetFlag06(bool value)
        {
            flag06 = value;
        }

        public bool GetFlag07()
        {
            return flag07;
        }

        public void SetFlag07(bool value)
        {
            flag07 = value;
        }

        public bool GetFlag08()
        {
            return flag08;
        }

        public void SetFlag08(bool value)
        {
            flag08 = value;
        }

        public bool GetFlag09()
        {
            return flag09;
        }

        public void SetFlag09(bool value)
        {
            flag09 = value;
        }

        /// <summary>
        /// Numbering is two-digit and zero-padded, so Flag10 follows Flag09. Any new pair should
        /// continue that pattern so its Clone line is easy to match.
        /// </summary>
        public bool GetFlag10()
        {
            return flag10;
        }

        public void SetFlag10(bool value)
        {
            flag10 = value;
        }

        public bool GetFlag11()
        {
            return flag11;
        }

        public void SetFlag11(bool value)
        {
            flag11 = value;
        }

        public bool GetFlag12()
        {
            return flag12;
        }

        public void SetFlag12(bool value)
        {
            flag12 = value;
        }

        public bool GetFlag13()
        {
            return flag13;
        }

        public void SetFlag13(bool value)
        {
            flag13 = value;
        }

        public bool GetFlag14()
        {
            return flag14;
        }

        public void SetFlag14(bool value)
        {
            flag14 = value;
        }

        public bool GetFlag15()
        {
            return flag15;
        }

        public void SetFlag15(bool value)
        {
            flag15 = value;
        }

        public bool GetFlag16()
        {
            return flag16;
        }

        public void SetFlag16(bool value)
        {
            flag16 = value;
        }

        public bool GetFlag17()
        {
            return flag17;
        }

        public void SetFlag17(bool value)
        {
            flag17 = value;
        }

        public bool GetFlag18()
        {
            return flag18;
        }

        public void SetFlag18(bool value)
        {
            flag18 = value;
        }

        public bool GetFlag19()
        {
            return flag19;
        }

        public void SetFlag19(bool value)
        {
            flag19 = value;
        }

        public bool GetFlag20()
        {
            return flag20;
        }

        public void SetFlag20(bool value)
        {
            flag20 = value;
        }

        /// <summary>
        /// Pairs from here on follow the same rule as the first: a getter reads its own field and a
        /// setter writes only that field. No setter touches another flag.
        /// </summary>
        public bool GetFlag21()
        {
            return flag21;
        }

        public void SetFlag21(bool value)
        {
            flag21 = value;
        }

        public bool GetFlag22()
        {
            return flag22;
        }

        public void SetFlag22(bool value)
        {
            flag22 = value;
        }

        public bool GetFlag23()
        {
            return flag23;
        }

        public void SetFlag23(bool value)
        {
            flag23 = value;
        }

        public bool GetFlag24()
        {
            return flag24;
        }

        public void SetFlag24(bool value)
        {
            flag24 = value;
        }

        public bool GetFlag25()
        {
            return flag25;
        }

        public void SetFlag25(bool value)
        {
            flag25 = value;
        }

        public bool GetFlag26()
        {
            return flag26;
        }

        public void SetFlag26(bool value)
        {
            flag26 = value;
        }

        public bool GetFlag27()
        {
            return flag27;
        }

        public void SetFlag27(bool value)
        {
            flag27 = value;
        }

        public bool GetFlag28()
        {
            return flag28;
        }

        public void SetFlag28(bool value)
        {
            flag28 = value;
        }

        public bool GetFlag29()
        {
            return flag29;
        }

        public void SetFlag29(bool value)
        {
            flag29 = value;
        }

        /// <summary>
        /// Flags 30 to 46 behave the same as the earlier ones and have no grouping or dependency in
        /// this code. Setting Flag30 does not change Flag31.
        /// </summary>
        public bool GetFlag30()
        {
            return flag30;
        }

        public void SetFlag30(bool value)
        {
            flag30 = value;
        }

        public bool GetFlag31()
        {
            return flag31;
        }

        public void SetFlag31(bool value)
        {
            flag31 = value;
        }

        public bool GetFlag32()
        {
            return flag32;
        }

        public void SetFlag32(bool value)
        {
            flag32 = value;
        }

        public bool GetFlag33()
        {
            return flag33;
        }

        public void SetFlag33(bool value)
        {
            flag33 = value;
        }

        public bool GetFlag34()
        {
            return flag34;
        }

        public void SetFlag34(bool value)
        {
            flag34 = value;
        }

        public bool GetFlag35()
        {
            return flag35;
        }

        public void SetFlag35(bool value)
        {
            flag35 = value;
        }

        public bool GetFlag36()
        {
            return flag36;
        }

        public void SetFlag36(bool value)
        {
            flag36 = value;
        }

        public bool GetFlag37()
        {
            return flag37;
        }

        public void SetFlag37(bool value)
        {
            flag37 = value;
        }

        public bool GetFlag38()
        {
            return flag38;
        }

        public void SetFlag38(bool value)
        {
            flag38 = value;
        }

        public bool GetFlag39()
        {
            return flag39;
        }

        public void SetFlag39(bool value)
        {
            flag39 = value;
        }

        public bool GetFlag40()
        {
            return flag40;
        }

        public void SetFlag40(bool value)
        {
            flag40 = value;
        }

        public bool GetFlag41()
        {
            return flag41;
        }

        public void SetFlag41(bool value)
        {
            flag41 = value;
        }

        public bool GetFlag42()
        {
            return flag42;
        }

        public void SetFlag42(bool value)
        {
            flag42 = value;
        }

        public bool GetFlag43()
        {
            return flag43;
        }

        public void SetFlag43(bool value)
        {
            flag43 = value;
        }

        public bool GetFlag44()
        {
            return flag44;
        }

        public void SetFlag44(bool value)
        {
            flag44 = value;
        }

        public bool GetFlag45()
        {
            return flag45;
        }

        public void SetFlag45(bool value)
        {
            flag45 = value;
        }

        /// <summary>
        /// This is the last accessor pair. A field added after flag46 also needs its own copy line
        /// in Clone, or clones will leave it false.
        /// </summary>
        public bool GetFlag46()
        {
            return flag46;
        }

        /// <summary>
        /// Clone relies on this setter, like all the others, to write the value straight into the
        /// new instance.
        /// </summary>
        public void SetFlag46(bool value)
        {
            flag46 = value;
        }

        /// <summary>
        /// ICloneable fixes the return type as object, so callers must cast the result back to
        /// FlagSet. The result is a separate object with identical values, and later changes to
        /// either one do not reach the other.
        /// </summary>
        public object Clone()
        {
            // The fresh instance starts all false, and each line below overwrites one flag. The
            // result therefore matches the source whatever the defaults are. For example, a source
            // with only Flag03 and Flag40 true gives a clone with only those two true.
            FlagSet asp = new FlagSet();
            // Values are copied through the public accessors rather than by assigning fields. Each
            // line pairs the same number on both sides, and a mismatched pair would silently swap
            // two flags in the copy.
            asp.SetFlag01(GetFlag01());
            asp.SetFlag02(GetFlag02());
            asp.SetFlag03(GetFlag03());
            asp.SetFlag04(GetFlag04());
            asp.SetFlag05(GetFlag05());
            asp.SetFlag06(GetFlag06());
            asp.SetFlag07(GetFlag07());
            asp.SetFlag08(GetFlag08());
            asp.SetFlag09(GetFlag09());
            asp.SetFlag10(GetFlag10());
            asp.SetFlag11(GetFlag11());
            asp.SetFlag12(GetFlag12());
            asp.SetFlag13(GetFlag13());
            asp.SetFlag14(GetFlag14());
            asp.SetFlag15(GetFlag15());
            asp.SetFlag16(GetFlag16());
            asp.SetFlag17(GetFlag17());
            asp.SetFlag18(GetFlag18());
            asp.SetFlag19(GetFlag19());
            asp.SetFlag20(GetFlag20());
            asp.SetFlag21(GetFlag21());
            asp.SetFlag22(GetFlag22());
            asp.SetFlag23(GetFlag23());
            asp.SetFlag24(GetFlag24());
            asp.SetFlag25(GetFlag25());
            asp.SetFlag26(GetFlag26());
            asp.SetFlag27(GetFlag27());
            asp.SetFlag28(GetFlag28());
            asp.SetFlag29(GetFlag29());
            asp.SetFlag30(GetFlag30());
            asp.SetFlag31(GetFlag31());
            asp.SetFlag32(GetFlag32());
            asp.SetFlag33(GetFlag33());
            asp.SetFlag34(GetFlag34());
            asp.SetFlag35(GetFlag35());
            asp.SetFlag36(GetFlag36());
            asp.SetFlag37(GetFlag37());
            asp.SetFlag38(GetFlag38());
            asp.SetFlag39(GetFlag39());
            asp.SetFlag40(GetFlag40());
            asp.SetFlag41(GetFlag41());
            asp.SetFlag42(GetFlag42());
            asp.SetFlag43(GetFlag43());
            asp.SetFlag44(GetFlag44());
            asp.SetFlag45(GetFlag45());
            // Every flag from 01 to 46 has exactly one copy line above. Line-by-line copying does
            // not pick up new fields on its own, so a flag without a line here is lost in clones.
            asp.SetFlag46(GetFlag46());
            // The filled instance is returned boxed as object, with all forty-six values copied.
            return asp;
        }
    }
}
