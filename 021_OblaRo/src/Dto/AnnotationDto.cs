/*
 * Converts annotations to and from a serializable transfer object and back. The constructor takes
 * the base drawing data, then adds extra fields for callout annotations, text annotations and
 * annotations with media effects. CopyTo writes those fields back onto a live annotation. Each
 * field is applied only when its TryGetValue or TryCreate check succeeds. Child annotations are
 * carried as a nested AnnotationDto array and converted recursively.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Dto;

/// <summary>   Represents an annotation data transfer object. </summary>
[System.Xml.Serialization.XmlType("Annotation")]
public class AnnotationDto : DrawingBaseDto<Annotation>
{
    #region CONSTRUCTORS

    /// <summary>   Initializes a new instance of the <see cref="AnnotationDto"/> class. </summary>
    public AnnotationDto()
        : base(nameof(Annotation)) { }

    /// <summary>   Initializes a new instance of the <see cref="AnnotationDto"/> class. </summary>
    /// <param name="annotation"> The annotation. </param>
    public AnnotationDto(Annotation annotation)
        : base(annotation, nameof(Annotation))
    {
        if (annotation is CalloutAnnotation callout)
        {
            Source = new(callout.Source);
            // Each child annotation goes through this same constructor, so nested callouts keep
            // their own children.
            Annotations = callout.Children.Annotations.ReadOnly.SelectToArray(a => new AnnotationDto(a));
            IsSyncingAnnotationsWithMedia = Dto.Create(callout.IsSyncingAnnotationsWithMedia);

            if (callout.Connector is not null)
            {
                Connector = new(callout.Connector);
            }

            // Shape and Style are filled by the base constructor. If it left them null, the
            // callout corner radius and stroke thickness are not recorded.
            if (Shape is not null)
            {
                Shape.CornerRadius = Dto.Create(callout.CornerRadius);
            }

            if (Style?.Stroke is not null)
            {
                Style.Stroke.Thickness = Dto.Create(callout.StrokeThickness);
            }
        }

        if (annotation is TextAnnotation text)
        {
            Text = Dto.Create(text.Text, false);
        }

        // When the annotation has no effects, MediaEffects stays null rather than an empty array.
        if (annotation.MediaEffects.Any())
        {
            MediaEffects = annotation.MediaEffects.Select(e => new EffectDto(e)).ToArray();
        }
    }

    #endregion

    #region METHODS

    /// <summary>   Copies this object to the given annotation. </summary>
    /// <param name="destination">  The destination annotation. </param>
    /// <param name="deepCopy">     True to deep copy. </param>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        // The base drawing properties are copied first, and the type-specific values below are
        // then set on the destination.
        base.CopyTo(destination, deepCopy);

        if (destination is TextAnnotation textAnnotation)
        {
            if (Text.TryGetValue(out var value))
            {
                textAnnotation.Text = value;
            }
        }

        if (destination is CalloutAnnotation callout)
        {
            if (Connector.TryCreate(out var connectorDrawing))
            {
                connectorDrawing.CopyTo(callout.Connector);
            }

            if (Source.TryCreate(out var sourceDrawing))
            {
                sourceDrawing.CopyTo(callout.Source);
            }

            // Comparing with true turns a null Shape, which gives a null bool, into false, so a
            // missing shape skips the assignment.
            if (Shape?.CornerRadius.TryGetValue(out Size cornerRadius) == true)
            {
                callout.CornerRadius = cornerRadius;
            }

            if (Style?.Stroke?.Thickness.TryGetValue(out float strokeThickness) == true)
            {
                callout.StrokeThickness = strokeThickness;
            }
        }

        if (destination is AnnotatedAnnotation annotatedAnnotation)
        {
            // The sync flag is assigned before the check below. A DTO that enables syncing
            // therefore skips adding its stored children.
            if (IsSyncingAnnotationsWithMedia != null)
            {
                annotatedAnnotation.IsSyncingAnnotationsWithMedia = IsSyncingAnnotationsWithMedia.Value;
            }

            // Created children are appended to the destination's existing children rather than
            // replacing them.
            if (!annotatedAnnotation.IsSyncingAnnotationsWithMedia && Annotations.TryCreateEach(out var annotations, false))
            {
                annotatedAnnotation.Children.AddRange(annotations);
            }
        }

        // Effects are likewise added after any effects the destination already holds.
        if (MediaEffects.TryCreateEach(out var effects, false))
        {
            destination.MediaEffects.AddRange(effects);
        }
    }

    #endregion

    #region PROPERTIES

    public EffectDto[] MediaEffects { get; set; }

    public ValueDto<bool> IsSyncingAnnotationsWithMedia { get; set; }

    public DrawingDto Connector { get; set; }

    public DrawingDto Source { get; set; }

    public AnnotationDto[] Annotations { get; set; }

    public StringDto Text { get; set; }
    #endregion
}
