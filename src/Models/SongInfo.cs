/*
 * Song record whose equality, hash code and string form all come from Hash alone, compared
 * case-insensitively, so name and author never affect matching.
 */
using System;
using Versus.Misc;

namespace Versus.Models
{
  public class SongInfo : System.IEquatable<SongInfo>
  {
    public string Hash
    {
      get;
      set;
    }

    public string SongName
    {
      get;
      set;
    }

    public string SongAuthor
    {
      get;
      set;
    }

    public override bool Equals(object obj) => Equals(obj as SongInfo);

    /// <summary>
    /// Hashes "AB12" and "ab12" are equal, but an instance of a derived type never equals a plain
    /// SongInfo.
    /// </summary>
    public bool Equals(SongInfo other)
    {
      if (other is null)
        return false;

      // Optimization for a common success case.
      if (ReferenceEquals(this, other))
        return true;

      // If run-time types are not exactly the same, return false.
      if (GetType() != other.GetType())
        return false;

      // Return true if the fields match.
      return string.Equals(Hash, other.Hash, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
      // Uses the same case-insensitive comparer as Equals, so equal songs give equal hash codes.
      return StringComparer.OrdinalIgnoreCase.GetHashCode(Hash);
    }

    public override string ToString()
    {
      return Hash;
    }

    public static bool operator ==(SongInfo l, SongInfo r)
    {
      // Two nulls are equal and a null left side never equals an instance; other cases go to
      // Equals, which handles a null right side.
      if (l is null)
      {
        if (r is null)
          return true;
        return false;
      }
      return l.Equals(r);
    }
    public static bool operator !=(SongInfo l, SongInfo r)
    {
      return !(l == r);
    }
  }
}
