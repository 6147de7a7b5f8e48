namespace AgentEvents {
  /// <summary>
  /// Confidence of a ThreatDetail, written from its only caller: the message reads and writes it as
  /// a proto enum, so only the zero (unset) value is named.
  /// </summary>
  public enum ConfidenceKind {
    [global::Google.Protobuf.Reflection.OriginalName("CONFIDENCE_UNSPECIFIED")] ConfidenceUnspecified = 0,
  }
}
