using System;
using System.Collections.Generic;
using System.Linq;

namespace MELMETIX.Delphi.Types
{
    /// <summary>
    /// Feature rights, kept as two independent sets: a feature may be visible without being
    /// enabled, or the other way round.
    /// </summary>
    public class TRightsData : IPersistent
    {
        private readonly HashSet<TFeatureID> enabledRights = new HashSet<TFeatureID>();
        private readonly HashSet<TFeatureID> visibleRights = new HashSet<TFeatureID>();

        public TRightsData()
        {
            Clear();
        }

        public TFeatureAppID App { get; set; }
        public TFeatureLicenseLevelID LicenseLevel { get; set; }

        public void DefineProperties(Filer filer)
        {
            // Rights are not a plain property, so they are read and written through a named custom
            // handler.
            filer.DefineProperty("Rights", LoadRights, SaveRights, true);
        }

        private void SaveRights(Writer writer)
        {
            // Written in enum order, leaving out features that are neither enabled nor visible.
            var rights = Enum.GetValues(typeof(TFeatureID)).Cast<TFeatureID>();
            writer.WriteListBegin();
            foreach (var right in rights)
            {
                var enabled = enabledRights.Contains(right);
                var visible = visibleRights.Contains(right);
                if (!enabled && !visible)
                {
                    continue;
                }

                writer.WriteString(Enum.GetName(typeof(TFeatureID), right));
                writer.WriteBoolean(enabled);
                writer.WriteBoolean(visible);
            }
            writer.WriteListEnd();
        }

        private void LoadRights(Reader reader)
        {
            // Loading replaces all existing rights; App and LicenseLevel are kept.
            enabledRights.Clear();
            visibleRights.Clear();
            reader.ReadListBegin();
            while (!reader.EndOfList)
            {
                var rightName = reader.ReadString();
                var enabled = reader.ReadBoolean();
                var visible = reader.ReadBoolean();
                // Unknown right names are still read in full, to keep the stream in step, and then
                // dropped. Matching ignores case.
                if (Enum.TryParse(rightName, true, out TFeatureID right))
                {
                    if (enabled)
                    {
                        enabledRights.Add(right);
                    }

                    if (visible)
                    {
                        visibleRights.Add(right);
                    }
                }
            }
            reader.ReadListEnd();
        }

        /// <summary>
        /// Sets the state of whether a feature is enabled given its ID, and whether it is visible to the current user.
        /// </summary>
        /// <param name="Feature">The feature ID.</param>
        /// <param name="Enabled">if set to <c>true</c> [enabled].</param>
        /// <param name="Visible">if set to <c>true</c> [visible].</param>
        public void SetFeature(TFeatureID Feature, bool Enabled, bool Visible)
        {
            if (Enabled)
            {
                enabledRights.Add(Feature);
            }
            else
            {
                enabledRights.Remove(Feature);
            }

            if (Visible)
            {
                visibleRights.Add(Feature);
            }
            else
            {
                visibleRights.Remove(Feature);
            }
        }

        /// <summary>
        /// Clears all features, essentially disabling them and making them non-visible.
        /// </summary>
        public void Clear()
        {
            enabledRights.Clear();
            visibleRights.Clear();
            App = TFeatureAppID.fiAppWindows;
            LicenseLevel = TFeatureLicenseLevelID.fiLLNone;
        }

        /// <summary>
        /// Gets whether a given feature is enabled for the current user.
        /// </summary>
        /// <param name="Feature">The feature ID.</param>
        /// <returns></returns>
        public bool FeatureEnabled(TFeatureID Feature)
        {
            return enabledRights.Contains(Feature);
        }

        /// <summary>
        /// Gets whether a given feature is visible to the current user.
        /// </summary>
        /// <param name="App">The application ID.</param>
        /// <param name="Feature">the feature ID.</param>
        /// <returns></returns>
        public bool FeatureVisible(TFeatureAppID App, TFeatureID Feature)
        {
            // App does not take part in the check.
            return visibleRights.Contains(Feature);
        }
    }
}
