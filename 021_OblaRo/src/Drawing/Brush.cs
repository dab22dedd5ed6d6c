namespace OblaRo.Drawing
{
#nullable enable
    using Data;
    using System;
    using System.Threading;

    /// <summary>
    /// Provides the base class for a brush used to fill drawings.
    /// </summary>
    /// <remarks>
    /// Brushes manage transferable instances of themselves through the use of a reference 
    /// dependency model. These are done primarily in external code that is transferring
    /// data from one device to another. The value returned from <see cref="HoldReference(CancellationToken)"/>
    /// and <see cref="TryHoldReferenceIfAny(out IDisposable)"/>
    /// must be disposed of to remove the reference count on the brush which is controlling the lifetime
    /// of an underlying PLUS platform brush instance. For more information on this, consult the 
    /// PLUS documentation on copy lifetimes.
    /// </remarks>
    public abstract class Brush :
        PlatformBase<Brush>,
        ICanTransform<Brush>,
        IReferenceCounter,
        ISerializable
    {
        private readonly IDataFieldProvider _fieldProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="Brush"/> class.
        /// </summary>
        protected Brush()
        {
            // The counter drives the platform lifetime. The first reference raises
            // OnFirstReferenceAdded, and dropping back to zero raises OnLastReferenceRemoved,
            // which by default invalidates the platform instance.
            ReferenceCounter = new ReferenceCounter(OnFirstReferenceAdded, OnLastReferenceRemoved);
            // Keyed on the runtime type rather than Brush, so each subclass serializes and copies
            // its own field set. FillSerializableFields is handed over as a callback, not called
            // here.
            _fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Brush, FillSerializableFields);
        }

        /// <summary>
        /// Copies the <see cref="PlatformObject{TSelf}.PlatformInstance" /> and
        /// associated reference counter of this instance to the destination on the
        /// basis that the destination will be using the PLUS instance.
        /// </summary>
        /// <param name="destination">The destination of the copy.</param>
        /// <param name="deepCopy">if set to <c>true</c> is a deep copy.</param>
        /// <param name="copyPlatformInstanceReference">Whether to copy the underlying platform instance reference.</param>
        public override void CopyTo(Brush destination, bool copyPlatformInstanceReference, bool deepCopy = false)
        {
            // The base copies the platform part first. The field values of this brush are copied
            // afterward, honoring deepCopy.
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
            _fieldProvider.CopyValues(this, destination, deepCopy, false);
        }

        /// <summary>
        /// Private, so callers reach the count only through the members below. Each AddReference
        /// needs a matching RemoveReference, and each held reference must be disposed, or the
        /// platform instance is never released.
        /// </summary>
        ReferenceCounter ReferenceCounter { get; }

        /// <summary>
        /// Adds an outside reference to the brush so that the underlying
        /// PLUS platform instance can be retained while the brush is being
        /// used in a different context.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        public void AddReference(CancellationToken token)
        {
            // The first reference added to an unreferenced brush raises OnFirstReferenceAdded with
            // this token.
            ReferenceCounter.AddReference(token);
        }

        /// <summary>
        /// Removes a reference from the brush.
        /// </summary>
        public void RemoveReference()
        {
            ReferenceCounter.RemoveReference();
        }

        /// <summary>
        /// Holds a reference to the current brush, retaining the underlying PLUS
        /// platform instance. When the return value is disposed, the held reference
        /// is removed.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        public IDisposable HoldReference(CancellationToken token)
        {
            return ReferenceCounter.HoldReference(token);
        }

        /// <summary>
        /// Holds a reference to the current brush, retaining the underlying PLUS
        /// platform instance if there was a reference to hold. When the return value
        /// is disposed, the held reference is removed. If there was no reference to hold,
        /// <paramref name="held"/> is <see langword="null"/> and the return value is
        /// <see langword="false"/>.
        /// </summary>
        /// <param name="held">The held reference if the return is <see langword="true" />;
        /// else, null.</param>
        /// <returns><see langword="true"/> if a reference was held; otherwise, <see langword="false"/>.</returns>
        public bool TryHoldReferenceIfAny(out IDisposable held)
        {
            // Returns false with held null when the count is zero. It only extends an existing
            // reference and does not start one.
            return ReferenceCounter.TryHoldReferenceIfAny(out held);
        }

        /// <summary>
        /// Fills the serializable fields.
        /// </summary>
        /// <param name="fields">The fields to fill.</param>
        protected virtual void FillSerializableFields(IDataFields fields)
        {

        }

        /// <summary>
        /// Occurs when the first reference is added to the brush.
        /// </summary>
        /// <param name="token">The cancellation token indicating the reference.</param>
        protected virtual void OnFirstReferenceAdded(CancellationToken token)
        {
        }

        /// <summary>
        /// Occurs when the last reference has been removed from the brush.
        /// </summary>
        protected virtual void OnLastReferenceRemoved()
        {
            // An override that skips this base call keeps the platform instance alive after the
            // count reaches zero.
            InvalidatePlatformInstance(delay: true);
        }

        /// <summary>
        /// Creates a transformed copy of the brush using the specified transformation matrix.
        /// </summary>
        /// <param name="matrix">The transformation matrix.</param>
        /// <returns>A transformed brush.</returns>
        public virtual Brush Transform(ITransform matrix)
        {
            // The default ignores the matrix and returns Clone(true). Brushes whose appearance
            // depends on geometry must override this.
            return Clone(true);
        }

        /// <summary>
        /// Gets whether the brush's predominant color can be edited.
        /// </summary>
        public virtual bool CanEditPredominantColor => false;

        /// <summary>
        /// Gets or sets the predominate color represented by the brush.
        /// </summary>
        public virtual Color? PredominantColor
        {
            // Matches CanEditPredominantColor being false: the getter gives null and the setter
            // discards the value. A subclass that overrides one should override the other.
            get { return null; }
            set { }
        }

#pragma warning disable CS0109 // Member does not hide an inherited member; new keyword is not required
        /// <summary>
        /// Type, subtype and fields all come from the provider built in the constructor for the
        /// runtime type.
        /// </summary>
        DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

        string ISerializable.SubType => _fieldProvider.SerializingSubType;

        Collections.IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;
#pragma warning restore CS0109 // Member does not hide an inherited member; new keyword is not required
    }
#nullable disable
}
