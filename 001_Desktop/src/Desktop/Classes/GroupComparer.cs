using System.Collections.Generic;

namespace Desktop.Classes
{
    /// <summary>
    /// Compares groups only by m_Id, so clones and reloaded groups match their originals in sets
    /// and Distinct.
    /// </summary>
    public class GroupComparer : IEqualityComparer<Group>
    {
        // Groups are deemed equal if they have the same Id property
        public bool Equals(Group group1, Group group2)
        {
            return group1.m_Id == group2.m_Id;
        }

        public int GetHashCode(Group group)
        {
            // if group1.Equals(group2) then they must have the same hash code
            // since Groups with the same ids are equal, we'll use 
            // the Id's hash code
            return group.m_Id.GetHashCode();
        }
    }
}
