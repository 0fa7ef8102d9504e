/*
 * Game-independent rules for the station catalogue: packet and page limits, which prefabs go into
 * the remote list, retry back-off, ward visibility and the paged Snapshot that clients fill from
 * server answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Crafting {
  // Rules for the remote station catalogue: paging, retries and ward visibility.
  public static class StationCatalogueRules {
    public const int PageSize = 128;
    public const int MaxPages = 4096;
    public const int MaxPacket = 32 * 1024;
    public const float LoadedScanSeconds = 10f;
    public const int MaxPermitted = 64;

    public static bool AcceptServer(bool localServer, bool serverConnection,
        bool awaiting) {
      return !localServer && serverConnection && awaiting;
    }

    public static bool InWorldList(bool fireplace) {
      return !fireplace;
    }

    // Unanswered requests back off to longer retry delays.
    public static int Unanswered(int before, bool asked, bool stillPending) {
      // Resets to 0 when there was no earlier request or it completed; otherwise grows by one,
      // capped at 16.
      if (!asked || !stillPending) return 0;
      return Math.Min(before + 1, 16);
    }

    /// <summary>
    /// Example: three unanswered requests in a row give counts 1, 2, 3 and delays of 60, 300 and
    /// 1800 seconds; a completed answer returns to 10.
    /// </summary>
    public static float RetryDelay(int unanswered) {
      if (unanswered <= 0) return LoadedScanSeconds;
      if (unanswered == 1) return 60f;
      return unanswered == 2 ? 300f : 1800f;
    }

    // A station inside a ward is hidden unless the player created or is
    // permitted on that ward.
    public static bool Hidden(float x, float z,
        IList<Ward> wards, long player) {
      bool hidden = false;
      if (wards == null) return false;
      foreach (Ward ward in wards) {
        if (ward == null) continue;
        float dx = ward.X - x, dz = ward.Z - z;
        // A station exactly on the radius counts as outside.
        if (Math.Sqrt(dx * dx + dz * dz) >= ward.Radius) continue;
        // Access to any one covering ward makes the station visible even if other covering wards
        // would hide it; player id 0 never gets access.
        if (player != 0L && (ward.Creator == player ||
          (ward.Permitted != null && Array.IndexOf(ward.Permitted, player) >= 0)))
          return false;
        hidden = true;
      }
      return hidden;
    }

    public sealed class Ward {
      public float X;
      public float Z;
      public float Radius;
      public long Creator;
      public long[] Permitted;
    }

    /// <summary>
    /// Collects the pages of one request; Add accepts nothing until Begin has been called.
    /// </summary>
    public sealed class Snapshot<T> {
      readonly Dictionary<int, T[]> _pages = new Dictionary<int, T[]>();
      int _count;
      public bool Pending { get; private set; }
      public T[] Rows { get; private set; } = new T[0];

      public void Begin() {
        _pages.Clear();
        _count = 0;
        Pending = true;
      }

      public bool Add(int page, int count, T[] rows) {
        // Every page but the last must be full and all pages must agree on the count, so the
        // joined list keeps the sender's order.
        if (!Pending || count < 1 || count > MaxPages || page < 0 ||
          page >= count || rows == null || rows.Length > PageSize ||
          (page < count - 1 && rows.Length != PageSize) ||
          (_count != 0 && _count != count) || _pages.ContainsKey(page))
          return false;
        _count = count;
        _pages.Add(page, rows);
        // Returns false for an accepted page while others are missing; true only when the last
        // page completes Rows.
        if (_pages.Count != count) return false;
        Rows = Enumerable.Range(0, count).SelectMany(
          i => _pages[i]).ToArray();
        _pages.Clear(); Pending = false; return true;
      }
    }
  }
}
