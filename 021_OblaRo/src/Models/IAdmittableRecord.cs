/*
 * Media record that redeclares the nullable AdmittedOn from IMediaRecord with a setter, so
 * admission can be written.
 */
using System;

namespace OblaRo.Models
{
    public interface IAdmittableRecord : IMediaRecord
    {
        DateTime? AdmittedOn { get; set; }
    }
}
