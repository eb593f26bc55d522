/*
 * Holds a four-part version number and renders it as text, merging Major and Minor into one
 * figure.
 */
namespace MELMETIX.Delphi.Types
{
    public class TMelmetixVersionInformation
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int ReferenceBuild { get; set; }
        public bool IsDeveloperBuild => false;

        public override string ToString()
        {
            // Major 5, Minor 2, Build 345 gives "5002 build 345"; no "b" appears while
            // IsDeveloperBuild is false.
            return $"{(Major * 1000) + Minor} build {Build}{(IsDeveloperBuild ? "b" : "")}";
        }

        #region conustructor
        public TMelmetixVersionInformation(int Major, int Minor, int Build, int ReferenceBuild)
        {
            this.Major = Major;
            this.Minor = Minor;
            this.Build = Build;
            this.ReferenceBuild = ReferenceBuild;
        }

        /// <summary>
        /// Reader's ReadInstance builds new objects with Activator.CreateInstance, which needs this
        /// parameterless constructor.
        /// </summary>
        public TMelmetixVersionInformation() { }
        #endregion
    }
}
