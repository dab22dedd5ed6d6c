/*
 * Turns a registration status flag set into a display caption. The Ok, Processing and Waiting bits
 * are tested in that order, and the first one set decides the caption whatever other bits are
 * present. Otherwise at least one error or warning bit must be set. Each set bit adds a fixed
 * message to an error list or a warning list, and the lists are joined into one line or, with
 * useNewLines, into several lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Extensions;

namespace OblaRo.Models
{
    public static class MediaRegistrationStatusExtensions
    {
        public static string ToCaption(this MediaRegistrationStatus regStatus, bool useNewLines = false)
        {
            var status = regStatus;
            if (status == MediaRegistrationStatus.NoStatus)
                return String.Empty;

            if ((status & MediaRegistrationStatus.Ok) != 0)
                return "Ready to add";
            if ((status & MediaRegistrationStatus.Processing) != 0)
                return "Processing...";
            if ((status & MediaRegistrationStatus.Waiting) != 0)
                return "Waiting";

            const MediaRegistrationStatus errorsAndWarnings = MediaRegistrationStatus.FatalErrorMask | MediaRegistrationStatus.WarningMask;
            // A status with none of these bits, and not NoStatus, Ok, Processing or Waiting, fails
            // this guard.
            Guard.IsTrue((status & errorsAndWarnings) != 0);

            var warnings = new List<string>();
            var errors = new List<string>();

            // BatesConflict and IdConflictWithExisting go to the warnings, shown as conflicts;
            // every other bit below is an error.
            if ((status & MediaRegistrationStatus.BatesConflict) != 0)
                warnings.Add("Bates number is already in use");
            if ((status & MediaRegistrationStatus.BatesInvalid) != 0)
                errors.Add("Bates number is not valid");

            if ((status & MediaRegistrationStatus.FileInvalid) != 0)
                errors.Add("File is corrupt");
            if ((status & MediaRegistrationStatus.FileFormatNotSupported) != 0)
                errors.Add("File uses unknown encoding");
            if ((status & MediaRegistrationStatus.FileEncryptionNotSupported) != 0)
                errors.Add("File uses unknown encryption");
            if ((status & MediaRegistrationStatus.FileMissing) != 0)
                errors.Add("File not found");

            if ((status & MediaRegistrationStatus.IdConflictWithNew) != 0)
                errors.Add("Duplicate media ID");
            if ((status & MediaRegistrationStatus.IdConflictWithExisting) != 0)
                warnings.Add("ID already assigned to existing media");
            if ((status & MediaRegistrationStatus.IdInvalid) != 0)
                errors.Add("Media ID is not valid");

            // With BatesInvalid plus IdConflictWithExisting and no new lines, the result is
            // "Error: Bates number is not valid; Conflict: ID already assigned to existing media."
            // A single error has no closing period, and multi-line lists end without one.
            string result = String.Empty;
            if (errors.Count == 1)
                result += "Error: " + errors.Single();
            else if (errors.Count > 1)
            {
                if (useNewLines)
                    result += "Errors:" + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray());
                else
                    result += "Errors: " + String.Join(", ", errors.ToArray()) + ".";
            }

            if (warnings.Count > 0)
            {
                if (errors.Count > 0)
                    result += useNewLines ? Environment.NewLine : "; ";
                if (warnings.Count == 1)
                    result += "Conflict: " + warnings.Single() + ".";
                else if (warnings.Count > 1)
                {
                    if (useNewLines)
                        result += "Conflicts:" + Environment.NewLine + string.Join(Environment.NewLine, warnings.ToArray());
                    else
                        result += "Conflicts: " + String.Join(", ", warnings.ToArray()) + ".";
                }
            }

            return result;
        }
    }
}
