/*
 * Declares an annotation attribute type for treatments whose behaviour comes entirely from
 * AnnotationAttributesBase.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Models;

public class TreatmentAttributes : AnnotationAttributesBase<TreatmentAttributes>
{
    public TreatmentAttributes()
    { }
}
