/*
 * Gives a TypistModel create, read, update, delete, in-use and lock operations. Each operation
 * copies fields to an ErfasserModel and calls the matching method there. Create, Update and Delete
 * turn a negative result or an exception into -1 and store the message and details in
 * LastErrorMessage and LastErrorMessageDetails for the caller. Read does the same for exceptions
 * but passes negative codes through unchanged. IsInUse and Lock have no error handling and let
 * exceptions through.
 */
using System;
using elrevio;
using EPRDCommon.WPF.Interfaces;
using EprdEditDBRepository.Models;
using EprdEditServiceContracts.CommandModels;

namespace ZenreBex.Models
{
    public class TypistModelServer : TypistModel, ICrud
    {
        //  properties
        public string LastErrorMessage { get; set; }
        /// <summary>
        /// Both error properties are set only on failure and never cleared on success, so they may
        /// still hold an earlier error.
        /// </summary>
        public string LastErrorMessageDetails { get; set; }

        // methods

        public int Create()
        {
            try
            {
                var user = new ErfasserModel()
                {
                    Id = Id,
                    Name = Name,
                    Benutzer = User,
                    Passwort = Password,
                    Gesperrt = Locked
                };
                // Only the role codes are passed on; the values stored in RoleCodes are not
                // copied.
                foreach (var role in RoleCodes)
                    user.Rollen.Add(new RolleModel() { Code = role.Key });
                var returnCode = user.Create();
                // Any negative code is reduced to -1, so callers need to check only for that
                // value; a non-negative code is returned as it is.
                if (returnCode < 0)
                {
                    LastErrorMessage = user.LastErrorMessage;
                    LastErrorMessageDetails = user.LastErrorMessageDetails;
                    return -1;
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "Fehler beim Anlegen eines Benutzers.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }

        }

        public int Read()
        {
            try
            {
                // Only Id and User are passed for the lookup; the other fields are filled from the
                // result.
                var user = new ErfasserModel()
                {
                    Id = Id,
                    Benutzer = User,
                };
                var returnCode = user.Read();
                // Unlike in the other methods, a negative code is returned unchanged here.
                if (returnCode < 0)
                {
                    LastErrorMessage = user.LastErrorMessage;
                    LastErrorMessageDetails = user.LastErrorMessageDetails;
                }

                // Only a result of 1 copies the data back; any other non-negative code leaves this
                // object unchanged.
                if (returnCode == 1)
                {
                    Id = user.Id;
                    Name = user.Name;
                    User = user.Benutzer;
                    Password = user.Passwort;
                    Locked = user.Gesperrt;
                    // Roles are added to whatever RoleCodes already holds, with the code as key
                    // and the description as value.
                    foreach (var role in user.Rollen)
                        RoleCodes.Add(role.Code, role.Bezeichnung);
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "Fehler beim Lesen eines Benutzers.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }

        }

        public int Update()
        {
            try
            {
                var user = new ErfasserModel()
                {
                    Id = Id,
                    Name = Name,
                    Benutzer = User,
                    Passwort = Password,
                    Gesperrt = Locked
                };
                foreach (var role in RoleCodes)
                    user.Rollen.Add(new RolleModel() { Code = role.Key });
                var returnCode = user.Update();
                if (returnCode < 0)
                {
                    LastErrorMessage = user.LastErrorMessage;
                    LastErrorMessageDetails = user.LastErrorMessageDetails;
                    return -1;
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "Fehler beim Aktualisieren eines Benutzers.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }

        }

        public int Delete()
        {
            try
            {
                // Only Id is passed for the delete.
                var user = new ErfasserModel()
                {
                    Id = Id
                };
                var returnCode = user.Delete();
                if (returnCode < 0)
                {
                    LastErrorMessage = user.LastErrorMessage;
                    LastErrorMessageDetails = user.LastErrorMessageDetails;
                    return -1;
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "Fehler beim Löschen eines Benutzers.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }

        }

        /// <summary>
        /// Any exception from the check propagates to the caller, and no error text is recorded.
        /// </summary>
        public bool IsInUse()
        {
            var user = new ErfasserModel()
            {
                Id = Id
            };
            return user.IstInVerwendung();
        }
        /// <summary>
        /// Returns Sperren's result unchanged; unlike the CRUD methods, it records no error text.
        /// </summary>
        public int Lock()
        {
            var user = new ErfasserModel()
            {
                Id = Id
            };
            return user.Sperren();
        }
    }
}
