/*
 * Top-level media record that parents L2 media and carries an ID, file name, relative path,
 * registration source, hidden state and L1 flags.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;
using System;
using System.Threading.Tasks;

namespace OblaRo.Models
{
    public interface IL1Media : IParentMediaRecord
    {
        /// <summary>
        /// Loads the L2 children asynchronously through the given read context, and
        /// doNotUseChildCollection defaults to false.
        /// </summary>
        Task<IReadOnlyArray<IL2Media>> GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection = false);

        string? Id { get; set; }

        string? Filename { get; set; }

        string? RelativePath { get; set; }

        string? RegisteredFrom { get; set; }

        bool IsHidden { get; set; }

        L1Flags Flags { get; set; }
    }
}
