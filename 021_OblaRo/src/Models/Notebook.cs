/*
 * Models a notebook tree entry. Its flags make each entry one of three kinds: a container folder,
 * a media entry that refers to another record, or a native file entry. NotebookAttributes holds
 * serialized tags and publish settings, created on demand by GetAttributes. Notebook enforces the
 * shape of the tree: only containers have children, and a parent must be a container and not a
 * descendant. A media entry stores its attachment's database id as its Name, which is how
 * IsAttachmentRequired later recognises it. NotebookExtensions turns each kind into a display
 * label.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using System.IO;
using System.Linq;

namespace OblaRo.Models
{
    public class NotebookAttributes : SerializableObject<NotebookAttributes>
    {
        PublishConfig _publishConfig;

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Tags are stored through their Text form, so only that text is written and read back.
            fields.ForType<NotebookAttributes>()
                .Add(nameof(Tags),
                    r => r.Tags.Text,
                    (r, v) => r.Tags.Text = v)
                .Add(nameof(PublishConfig),
                    r => r.PublishConfig,
                    (r, v) => r.PublishConfig = v);
        }

        public PublishConfig PublishConfig
        {
            get => _publishConfig;
            set => Notifier.SetProperty(ref _publishConfig, value);
        }

        public Tags Tags { get; } = new Tags();
    }

    public class Notebook : CaseRecord<Notebook, Notebook, Notebook>, IRecordWithAttachment
    {
        private IMediaRecord? _attachment;
        private int _parentId;
        private NotebookAttributes? _attributes;

        public Notebook(IDataContext dataContext)
            : base(dataContext)
        {
        }

        public override string ToString()
        {
            return this.ToDiagnostic(Name, AutoId);
        }

        public NotebookAttributes GetAttributes()
        {
            // Lazily creates an empty attributes object and stores it, so the result is never
            // null.
            var attributes = Attributes;
            if (attributes == null)
            {
                attributes = new NotebookAttributes();
                Attributes = attributes;
            }

            return attributes;
        }

        public string? GetAbsoluteNativeFilePath()
        {
            if (!IsNative)
                return null;

            // Returns null when no case context can be held. The context is disposed as soon as
            // the path is built.
            if (!DataContext.Case.TryHold(out ICaseContext? cc))
                return null;

            using (cc)
                return Path.Combine(cc.CasePaths.GetAbsoluteFolderPath(CaseFolder.Native), GetRelativeNativeFilePath());
        }

        public string? GetRelativeNativeFilePath()
        {
            if (!IsNative)
                return null;

            return Name;
        }

        public override bool CanHaveChild(IRecord? child)
        {
            return IsContainer && base.CanHaveChild(child);
        }

        public override bool CanHaveParent(IRecord? parent)
        {
            if (!base.CanHaveParent(parent))
                return false;

            // Only container notebooks can be parents, so media and native entries are always
            // leaves.
            if (parent is not Notebook { IsContainer: true })
                return false;

            return true;
        }

        public override bool CanChildHaveAttachment(IMediaRecord? record)
        {
            // Link and DepositionSegment records cannot be attached, and only containers accept
            // attachments for their children.
            return IsContainer && 
                record != null && 
                record is not Link &&
                record is not DepositionSegment;
        }

        public override void CopyTo(Notebook? destination, bool doNotCopyPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // The attachment is assigned after the base copy, so its setter renames the
            // destination and sets its media flag.
            destination.Attachment = Attachment;
            destination.OnPropertyChanged(nameof(IsTargetNotebook));
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // ParentId is registered as the associated primary key, and the attributes are stored
            // under the field name "Options".
            fields.ForType<Notebook>()
                .Add(nameof(ParentId),
                    r => r.ParentId,
                    (r, v) => r.ParentId = v, keyField: DataKeyField.AssociatedPrimaryKey)
                .Add(nameof(Flags),
                    r => (int)r.Flags,
                    (r, v) => r.Flags = (NotebookFlags)v)
                .Add("Options",
                    r => r.Attributes,
                    (r, v) => r.Attributes = v);
        }

        protected override void BindParent(Notebook? parent)
        {
            base.BindParent(parent);
            // Stops a record from being placed under one of its own descendants, which would
            // create a cycle.
            OblaRo.Guard.IsFalse(this.HasDescendant(parent), "has parent as descendant");
            // 0 marks a root entry.
            ParentId = parent?.AutoId ?? 0;
        }

        private void SetNameFromAttachment()
        {
            // With no attachment the name is left as it is. Otherwise it becomes the attachment's
            // id text, which IsAttachmentRequired later parses.
            Name = Attachment?.DatabaseId.ToString() ?? Name;
        }

        protected override void OnChanging(IRecord? changed)
        {
            base.OnChanging(changed);

            // Only a non-null source attachment that differs from the current one is adopted. A
            // source without an attachment leaves this one unchanged.
            if (changed is Notebook source &&
                source.Attachment != null &&
                !source.Attachment.IsEquivalent(Attachment))
            {
                Attachment = source.Attachment;
            }
        }

        protected override void OnAssociatedPrimaryKeyChanged(int currentValue, int previousValue)
        {
            base.OnAssociatedPrimaryKeyChanged(currentValue, previousValue);
            // The attachment's key may have just been assigned, so the name is refreshed from its
            // new database id.
            SetNameFromAttachment();
        }

        private void Value_PrimaryKeySet(object? sender, ValueChangeEventArgs<int> e)
        {
            SetNameFromAttachment();
        }

        public override int ParentPrimaryKey
        {
            get => ParentId;
            set => ParentId = value;
        }

        public override bool CanBeReparented => true;
        public int ParentId
        {
            get => _parentId;
            set
            {
                // Nothing happens when the value is unchanged. Otherwise the record is marked
                // dirty and both names for the parent key are notified.
                if (!Notifier.SetProperty(ref _parentId, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ParentPrimaryKey));
                OnPropertyChanged(nameof(ParentId));
            }
        }

        public bool IsAttachmentRequired
        {
            get
            {
                var isMedia = (Flags & NotebookFlags.IsMedia) != 0;
                if (!isMedia)
                    return false;

                // An attachment is required only for a media entry whose Name parses as a database
                // id. SetNameFromAttachment writes names in that form.
                var attachmentRequired = DatabaseId.IsValid(Name);
                return isMedia && attachmentRequired;
            }
        }

        public bool IsSeparator
        {
            get
            {
                if (!IsContainer)
                    return false;

                var name = Name ?? string.Empty;
                // A container named with five or more dashes, such as "-----", acts as a
                // separator. Four dashes do not count.
                return name.Length >= 5 && name.All(n => n == '-');
            }
        }

        public bool IsSeparatorDouble
        {
            get
            {
                if (!IsContainer)
                    return false;

                var name = Name ?? string.Empty;
                // Same rule as IsSeparator, but with '=' characters, as in "=====".
                return name.Length >= 5 && name.All(n => n == '=');
            }
        }

        public bool IsContainer
        {
            // A container has neither the media flag nor the native flag. Setting either flag
            // turns the entry into a leaf.
            get => !IsMedia && !IsNative;
        }

        public bool IsMedia
        {
            get => (Flags & NotebookFlags.IsMedia) != 0;
            set
            {
                // Setting true when the flag is already set returns with no dirty mark or
                // notification.
                if (value && IsMedia)
                    return;

                if (value)
                    Flags |= NotebookFlags.IsMedia;
                else
                    Flags &= ~NotebookFlags.IsMedia;
                SetDirty();
                OnPropertyChanged(nameof(IsContainer));
                OnPropertyChanged(nameof(IsMedia));
            }
        }

        public bool IsNative
        {
            get => (Flags & NotebookFlags.IsNative) != 0;
            set
            {
                if (value && IsNative)
                    return;

                if (value)
                    Flags |= NotebookFlags.IsNative;
                else
                    Flags &= ~NotebookFlags.IsNative;
                SetDirty();
                OnPropertyChanged(nameof(IsContainer));
                OnPropertyChanged(nameof(IsNative));
            }
        }

        public bool IsTargetNotebook
        {
            get => (Flags & NotebookFlags.IsTargetNotebook) != 0;
            set
            {
                if (value && IsTargetNotebook)
                    return;

                if (value)
                    Flags |= NotebookFlags.IsTargetNotebook;
                else
                    Flags &= ~NotebookFlags.IsTargetNotebook;
                SetDirty();
                OnPropertyChanged(nameof(IsTargetNotebook));
            }
        }

        public IMediaRecord? Attachment
        {
            get => _attachment;
            set
            {
                // Unchanged values stop here. Otherwise the old record is unbound before the new
                // one is bound.
                if (!Notifier.SetProperty(ref _attachment, value, out var oldValue))
                    return;

                if (oldValue != null)
                    UnbindAssociatedRecord(oldValue);

                if (value != null)
                {
                    // The name is set before binding, so it already shows the new attachment's id
                    // when the binding runs.
                    SetNameFromAttachment();
                    Flags |= NotebookFlags.IsMedia;
                    BindAssociatedRecord(value);
                }

                OnPropertyChanged(nameof(Attachment));
            }
        }

        public NotebookAttributes? Attributes
        {
            get => _attributes;
            set => Notifier.SetProperty(ref _attributes, value);
        }

        /// <summary>
        /// A media entry named by a database id needs a parent.
        /// </summary>
        public override bool IsParentRequired => IsAttachmentRequired;

        public DatabaseId AttachmentDatabaseId
        {
            // Empty unless an attachment is required, and also empty when one is required but none
            // is set.
            get => IsAttachmentRequired ? Attachment?.DatabaseId ?? DatabaseId.Empty : DatabaseId.Empty;
        }

        public NotebookFlags Flags { get; set; }
    }

    public static class NotebookExtensions
    {
        public static string GetLabel(this Notebook? notebook, IMediaLabelSettings? attachmentLabelSettings = null)
        {
            if (notebook == null)
                return string.Empty;

            // A media entry is labelled by its attachment. When the attachment is missing, the
            // label shows the stored name, for example "Missing media (42)".
            if (notebook.IsMedia)
            {
                var attachment = notebook.Attachment;
                if (attachment == null)
                {
                    return $"Missing media ({notebook.Name})";
                }
                else
                {
                    return attachment.GetLabel(attachmentLabelSettings);
                }
            }

            if (notebook.IsNative)
            {
                // A native entry shows only the file-name part of its relative path. A null name
                // falls through to an empty label.
                if(notebook.Name is string name)
                    return Path.GetFileName(name);
            }

            return notebook.Name ?? string.Empty;
        }
    }
}
