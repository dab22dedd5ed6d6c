/*
 * Maps each CaseActivityType value to a short display label through an extension block. Any value
 * not listed, such as an undefined cast integer, gets "Unknown".
 */
namespace OblaRo.Models;

public static class CaseActivityExtensions
{
    #region methods

    extension(CaseActivityType c)
    {
        public string GetLabel()
        {
            return c switch
            {
                CaseActivityType.CommandExecution => "Command",

                CaseActivityType.RecordCreated => "Record created",

                CaseActivityType.RecordUpdated => "Record updated",

                CaseActivityType.RecordDeleted => "Record deleted",

                CaseActivityType.Logging => "Logging changed",

                _ => "Unknown",
            };
        }
    }
    #endregion
}
