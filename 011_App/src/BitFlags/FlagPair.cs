namespace BitFlags
{
	/// <summary>
	/// A pair of boolean options that can be packed into a bit mask, where a set bit
	/// means the corresponding option is turned off.
	/// </summary>
	public struct FlagPair
	{
		private const uint FirstFlagBit = 1u;
		private const uint SecondFlagBit = 2u;

		/// <summary>
		/// First option (default: true)
		/// </summary>
		public readonly bool FirstFlag;

		/// <summary>
		/// Second option (default: true)
		/// </summary>
		public readonly bool SecondFlag;
		
		/// <summary>
		/// default(FlagPair) bypasses these defaults and leaves both options false, so ToBits on it
		/// returns 3.
		/// </summary>
		public FlagPair(bool firstFlag = true, bool secondFlag = true)
		{
			FirstFlag     = firstFlag;
			SecondFlag    = secondFlag;
		}
		
		/// <summary>
		/// Bits other than the two flag bits are ignored; for example, 2 gives FirstFlag true and
		/// SecondFlag false.
		/// </summary>
		public FlagPair(uint options)
		{
			this.FirstFlag  = ((options & FirstFlagBit) == 0);
			this.SecondFlag = ((options & SecondFlagBit) == 0);
		}
		
		internal uint ToBits()
		{
			// An all-on pair packs to 0.
			uint accumulator = 0;
			if (!FirstFlag)
				accumulator |= FirstFlagBit;
			if (!SecondFlag)
				accumulator |= SecondFlagBit;
			return accumulator;
		}

		/// <summary>
		/// Always 3, whatever the field values.
		/// </summary>
		internal uint AllBits => (SecondFlagBit | FirstFlagBit);
	}
}
