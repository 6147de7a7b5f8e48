/*
 * Holds a per-category enabled flag in a dictionary seeded from every defined DiagnosticCategory
 * value; Enable and Disable overwrite the flag and IsEnabled reads it.
 */
namespace FeatureToggleService
{
    /// <summary>
    /// Keeps an on/off switch per diagnostic category; all categories start enabled.
    /// </summary>
    public class FeatureToggles
    {
        private System.Collections.Generic.Dictionary<DiagnosticsCollection.DiagnosticCategory, bool> states;

        public FeatureToggles()
        {
            states = new System.Collections.Generic.Dictionary<DiagnosticsCollection.DiagnosticCategory, bool>();

            foreach (DiagnosticsCollection.DiagnosticCategory node in typeof(DiagnosticsCollection.DiagnosticCategory).GetEnumValues())
            {
                states[node] = true;
            }
        }
        
        public void Enable(DiagnosticsCollection.DiagnosticCategory node)
        {
            states[node] = true;
        }

        public void Disable(DiagnosticsCollection.DiagnosticCategory node)
        {
            states[node] = false;
        }

        public bool IsEnabled(DiagnosticsCollection.DiagnosticCategory node)
        {
            // A category value outside the enum's defined members has no entry unless Enable or
            // Disable added one, so the indexer throws KeyNotFoundException.
            return states[node];
        }
    }
}
