using System.Linq;
using OblaRo.Collections;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;

namespace OblaRo.ViewModels.Presentation {
    /// <summary>
    /// The context to compose the shown leaf again with, dropping linked media that the designation's own links carry.
    /// </summary>
    internal static class ShownDesignationRefresh {
        /// <summary>
        /// With no carried media the overlay fields are cleared; otherwise they are cleared only
        /// when a link of the designation is equivalent to the carried record.
        /// </summary>
        public static SceneComposeContext ForRefresh(SceneComposeContext captured, Designation designation) {
            if (LinkedMediaCarry.From(captured.LinkedMedia) is not { } carry) {
                return captured with { LinkedMedia = null, LinkedMediaFrom = null };
            }

            // A link to the captured record is the overlay this refresh rebuilds; any other record is genuinely carried media.
            if (!designation.Children.ReadOnly.Any(link => link.Attachment?.IsEquivalent(carry.Record) == true)) {
                // No link matches, so the carried media is kept as captured.
                return captured;
            }

            return captured with { LinkedMedia = null, LinkedMediaFrom = null };
        }
    }
}
