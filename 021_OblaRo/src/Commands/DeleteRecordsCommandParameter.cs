/*
 * Holds the options for a record deletion command, added on top of the record list it inherits
 * from RecordCommandParameter. It is a plain container with a parameterless constructor and
 * settable boolean flags, and it holds no logic of its own.
 */
using Autofac;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Messaging;
using OblaRo.Threading;

namespace OblaRo.Commands
{
    public class DeleteRecordsCommandParameter : RecordCommandParameter, IDeleteRecordsCommandParameter
    {
        //============================================================
        // Construction     
        //============================================================
        
        //============================================================
        public DeleteRecordsCommandParameter()
        {
         }

        //============================================================       
        public bool                 DeleteFiles                 { get; set; }
        /// <summary>
        /// Every flag is an auto-property left at its default, so a newly constructed parameter has
        /// all of them false until the caller sets them.
        /// </summary>
        public bool                 IsFileDeletionRequired      { get; set; }
        public bool                 SuppressConfirmationPrompt  { get; set; }
        public bool                 SuppressNotifications       { get; set; }
        public bool                 DoNotDeleteSharedAnnotations{ get; set; }
        public bool                 IsDeletingFromNotebook      { get; set; }
        public bool                 SuppressSelectionAdvance    { get; set; }
    }
}
