using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelraVia;

namespace AccessControlLibrary.AccessController
{
    public static partial class AccessControlManager
    {
        /// <summary>
        /// Every enabled card of an enabled holder, once for each door controller that the
        /// holder's access group or communal access group has door access on, with the OR of
        /// those groups' access levels there. Never null: a failure gives an empty list.
        /// </summary>
        public static List<CardsToProgram> CardProgram()
        {
            try
            {
                using (var db = new DynamicAccessControlDataClassesDataContext())
                {
                    return (from user in db.UserAccesses
                            join card in db.Cards on user.UserID equals card.UserID
                            from access in db.DoorAccesses
                            where user.Enabled && card.Enabled && (user.AccessGroupID == access.AccessGroupID || user.CommunalAccessGroupID == access.AccessGroupID)
                            select new { user.Firstname, user.Surname, user.PIN, card.CardID, card.CardNumber, card.ExpiryDate, access.AccessGroupID, access.ControllerID, access.AccessLevel })
                        .ToList()
                        .GroupBy(row => new { row.CardID, row.ControllerID })
                        .Select(rows => new CardsToProgram
                        {
                            Name = $"{rows.First().Firstname} {rows.First().Surname}",
                            PIN = rows.First().PIN,
                            CardNumber = rows.First().CardNumber,
                            ExpiryDate = rows.First().ExpiryDate,
                            AccessGroupID = rows.First().AccessGroupID,
                            ControllerID = rows.Key.ControllerID,
                            AccessLevel = rows.Select(row => row.AccessLevel?.ToArray() ?? new byte[4]).Aggregate((a, b) => a.Zip(b, (x, y) => (byte)(x | y)).ToArray())
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                return new List<CardsToProgram>();
            }
        }
    }
}
