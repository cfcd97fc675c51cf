/*
 * Immutable value naming an image resource by its strong type name and ID, together with the
 * loaded Image. It is compared member by member, so callers can test it against Empty.
 */
using System.Drawing;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
    public readonly struct ProjectResource
    {
        /// <summary>
        /// Empty is the default struct, with every member null. JetResourceEditor compares against
        /// it to detect that no project resource was chosen.
        /// </summary>
        public static ProjectResource Empty;

        public ProjectResource(string strongTypeName, string id, Image image)
        {
            StrongTypeName = strongTypeName;
            ID = id;
            Image = image;
        }

        #region Equality members

        public static bool operator ==(ProjectResource x, ProjectResource y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(ProjectResource x, ProjectResource y)
        {
            return !x.Equals(y);
        }

        public string StrongTypeName { get; }

        public string ID { get; }

        public Image Image { get; }

        private bool Equals(ProjectResource other)
        {
            // Strings are compared ordinally and the Image through object.Equals, so two resources
            // with null images and equal names match.
            return string.Equals(StrongTypeName, other.StrongTypeName) && string.Equals(ID, other.ID) &&
                   Equals(Image, other.Image);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            // The type test makes any non-ProjectResource object unequal before the cast.
            return obj is ProjectResource && Equals((ProjectResource)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (StrongTypeName != null ? StrongTypeName.GetHashCode() : 0);
                // A null member adds 0, so Empty hashes to 0: 0*397^0 gives 0 at each step.
                // Multiplying by 397 before each XOR mixes in the order of the fields.
                hashCode = (hashCode * 397)^(ID != null ? ID.GetHashCode() : 0);
                hashCode = (hashCode*397)^(Image != null ? Image.GetHashCode() : 0);
                return hashCode;
            }
        }

        #endregion
    }
}
