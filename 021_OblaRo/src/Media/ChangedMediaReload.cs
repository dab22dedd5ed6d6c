namespace OblaRo.Media;

using System;
using System.Collections.Generic;

/// <summary>Hosts whose loaded file <see cref="FilesChangedBehavior"/> targets.</summary>
internal static class ChangedMediaReload
{
    /// <summary>
    /// Returns the hosts to reload, for a file a <see cref="FilesChangedBehavior"/>
    /// watcher flagged as changed, as the viewer/presentation pair.
    /// </summary>
    /// <typeparam name="THost">The host type.</typeparam>
    /// <param name="viewerHost">The viewer screen's host.</param>
    /// <param name="presentationHost">The presentation screen's host.</param>
    /// <param name="isPresenting">Whether a presentation is running.</param>
    /// <param name="showsFile"> Whether a host shows a file, e.g. its loaded file name matches.</param>
    /// <returns>The hosts to reload, viewer host first.</returns>
    public static IReadOnlyList<THost> SelectHosts<THost>(
        THost viewerHost,
        THost presentationHost,
        bool isPresenting,
        Func<THost, bool> showsFile
    )
        where THost : class
    {
        var hosts = new List<THost>(2);

        // Reference equality, since THost is constrained to class.
        var sharedHosts = viewerHost == presentationHost;

        // When one host serves both screens and a presentation is running, nothing is reloaded;
        // otherwise the viewer host is checked alone, so a shared host is never added twice.
        if (!(sharedHosts && isPresenting) && showsFile(viewerHost))
        {
            hosts.Add(viewerHost);
        }

        // The presentation host is reloaded only when it is distinct from the viewer host and no
        // presentation is running, so a live presentation screen keeps its loaded file.
        if (!sharedHosts && !isPresenting && showsFile(presentationHost))
        {
            hosts.Add(presentationHost);
        }

        return hosts;
    }
}
