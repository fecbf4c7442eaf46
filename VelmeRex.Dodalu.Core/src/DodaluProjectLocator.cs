/*
 * Checks and finds Dodalu project folders, meaning directories that contain a dodalu.json file.
 * RequireExistingDodaluProject validates a given path strictly and throws
 * InvalidOperationException for a blank, missing or non-project path. FindProjectRoot searches
 * upward from a file or folder and returns null when nothing matches.
 */
namespace VelmeRex.Dodalu.Core;

public static class DodaluProjectLocator
{
   public static string RequireExistingDodaluProject(string? projectRoot)
   {
      if (string.IsNullOrWhiteSpace(projectRoot))
      {
         throw new InvalidOperationException(
            "projectRoot is required. Pass the absolute path to a folder " +
            "that already contains a Dodalu board (dodalu.json).");
      }

      var full = Path.GetFullPath(projectRoot);
      if (!Directory.Exists(full))
         throw new InvalidOperationException($"projectRoot does not exist: {full}");
      if (!IsDodaluProject(full))
      {
         throw new InvalidOperationException(
            $"projectRoot is not a Dodalu project (missing dodalu.json): {full}");
      }

      return full;
   }

   public static bool IsDodaluProject(string directory)
      => File.Exists(Path.Combine(directory, "dodalu.json"));

   public static string? FindProjectRoot(string? path)
   {
      if (string.IsNullOrWhiteSpace(path))
         return null;

      var current = Path.GetFullPath(path);
      // A file path starts the search at its containing folder.
      if (File.Exists(current))
         current = Path.GetDirectoryName(current) ?? current;

      // Each step moves to the parent; at the filesystem root the parent is null, which becomes ""
      // and ends the loop, so "/a/b/c.txt" checks "/a/b", "/a", then "/".
      while (!string.IsNullOrWhiteSpace(current))
      {
         if (IsDodaluProject(current))
            return current;

         var parent = Directory.GetParent(current);
         current = parent?.FullName ?? "";
      }

      return null;
   }
}
