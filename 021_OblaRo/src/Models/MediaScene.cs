/*
 * Defines the script record type, whose children are scene records, plus helpers that read a
 * script's scenes. The two-argument ScriptBase fixes the attributes type to MediaAttributes. The
 * three-argument one reports its media source as that of its first child. MediaScript limits which
 * records its scenes may attach. The extension methods load children from the repository unless
 * the script is a phantom, then filter them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;

#nullable enable

namespace OblaRo.Models
{
    public abstract class ScriptBase<TSelf, TChild> : ScriptBase<TSelf, MediaAttributes, TChild>, IScriptRecord
        where TSelf : ScriptBase<TSelf, TChild>
        where TChild : class, ISceneRecord
    {
        protected ScriptBase(MediaType mediaType, IDataContext dataContext)
            : base(mediaType, dataContext)
        {
        }
    }

    public abstract class ScriptBase<TSelf, TAttr, TChild>
        : L1Media<TSelf, TAttr, TChild>,
          IScriptRecord
            where TSelf : ScriptBase<TSelf, TAttr, TChild>
            where TAttr : MediaAttributes<TAttr>, new()
            where TChild : class, ISceneRecord
    {
        protected ScriptBase(MediaType mediaType, IDataContext dataContext)
            : base(mediaType, dataContext)
        {
        }

        /// <summary>
        /// Null when there are no children or the first child has no source.
        /// </summary>
        public override IMediaSourceRecord? MediaSourceRecord
        {
            get
            {
                var children = (IChildRecordList<TChild>?)Children;
                var firstChild = children?.FirstOrDefault();
                return firstChild?.MediaSourceRecord;
            }
        }
    }




    public class MediaScript : ScriptBase<MediaScript, MediaScene>
    {
        public MediaScript(IDataContext dataContext) : base(MediaType.MediaScript, dataContext)
        {
        }

        /// <summary>
        /// Null records, links, deposition segments, depositions and other scenes cannot be
        /// attached.
        /// </summary>
        public override bool CanChildHaveAttachment(IMediaRecord record)
        {
            return record != null && !(record is Link) && !(record is DepositionSegment) && !(record is ISceneRecord) && !(record is Deposition);
        }
    }




    public static class ScriptRecordExtensions
    {
        public static async Task<List<ISceneRecord>> GetScenes(this IScriptRecord s, IRepositoryReadContext repo)
        {
            if (!s.IsPhantom)
                await s.LoadChildren(repo);

            var xscenes =
                from c in s.Children.ReadOnly.OfType<ISceneRecord>()
                select c;
            return xscenes.ToList();
        }

        public static async Task<List<T>> FindSceneAttachments<T>(this IScriptRecord s, IRepositoryReadContext repo)
           where T : class, IMediaRecord
        {
            if (!s.IsPhantom)
                await s.LoadChildren(repo);

            // Non-scene children, and attachments not of type T, become null here and are dropped
            // by WhereNotNull. The ! only silences the nullable warning.
            var xscenes =
                from c in s.Children.ReadOnly
                select (((c as ISceneRecord)?.Attachment as T)!);
            return xscenes.WhereNotNull().ToList();
        }
    }
}
