/*
 * Wraps a list of media records in a new script record, copying or wrapping each one in a fresh
 * child scene that is parented to that script. Which script and scene types are built depends on
 * the runtime types of the records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.IO.Export;

/// <summary>
/// Builds in-memory script records for phantom export scripts.
/// </summary>
public static class PhantomExportScript
{
    public static IScriptRecord Create(IDataContext dataContext, IAppSettings settings, String name, IReadOnlyList<IMediaRecord> records)
    {
        // All() is true for an empty list, so the Count check sends an empty list down the media
        // script path instead.
        if (records.Count > 0 && records.All(r => r is DesignationScene))
        {
            DesignationScript script = new DesignationScript(dataContext)
            {
                Name = name
            };

            foreach (DesignationScene scene in records.Cast<DesignationScene>())
            {
                DesignationScene copy = new DesignationScene(dataContext);

                // A deep copy under a primary key of its own, so the copy is never taken for the
                // original.
                scene.CopyTo(copy, true, true);
                copy.SetParent(script);

                script.Children.Add(copy);
            }

            return script;
        }

        MediaScript mediaScript = new MediaScript(dataContext)
        {
            Name = name
        };

        foreach (IMediaRecord media in records)
        {
            MediaScene scene;

            // Existing media scenes are deep-copied under a key of their own, like the designation
            // scenes above.
            if (media is MediaScene mediaScene)
            {
                scene = new MediaScene(dataContext);
                mediaScene.CopyTo(scene, true, true);
            }
            else
            {
                // Any other record is not copied; a scene with default settings is made and points
                // at the record itself.
                scene = new MediaScene(dataContext);
                scene.SetDefaults(settings);
                scene.Attachment = media;
            }

            scene.SetParent(mediaScript);

            mediaScript.Children.Add(scene);
        }

        return mediaScript;
    }
}
