/*
 * Keeps one email address across runs in a text file under the user's application data folder.
 * Saving overwrites it trimmed, loading returns null when it is missing or blank, and clearing
 * deletes it. Each method catches and discards any exception its body throws.
 */
using System;
using System.IO;

namespace WorkSessionTracker.Desktop.Services;

public static class EmailPersistenceService
{
    private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WorkSessionTracker");
    private static readonly string EmailFilePath = Path.Combine(AppDataFolder, "last_email.txt");

    public static void SaveEmail(string email)
    {
        try
        {
            // A blank input leaves any stored address untouched rather than clearing it.
            if (string.IsNullOrWhiteSpace(email)) return;
            if (!Directory.Exists(AppDataFolder))
                Directory.CreateDirectory(AppDataFolder);
            File.WriteAllText(EmailFilePath, email.Trim());
        }
        catch (Exception) { }
    }

    public static string? LoadEmail()
    {
        try
        {
            if (File.Exists(EmailFilePath))
            {
                var email = File.ReadAllText(EmailFilePath).Trim();
                // Whitespace-only file content reads as null, the same as a missing file.
                return string.IsNullOrWhiteSpace(email) ? null : email;
            }
        }
        catch (Exception) { }
        return null;
    }

    public static void ClearEmail()
    {
        try
        {
            if (File.Exists(EmailFilePath))
                File.Delete(EmailFilePath);
        }
        catch (Exception) { }
    }
}
