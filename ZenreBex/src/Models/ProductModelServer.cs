/*
 * Maps the contract ProductModel, including its list of identifiers, to the repository
 * ArtikelModel and back. Create, Read, Update and Delete return the repository's own result when
 * it is non-negative, and -1 otherwise with messages in LastErrorMessage and
 * LastErrorMessageDetails. The identifier flag is renamed on the way: IsPrimary on this side,
 * IsPrim in the repository.
 */
using System;

using CommandModels = EprdEditServiceContracts.CommandModels;
using EPRDCommon.WPF.Interfaces;

using EprdEditDBRepository.Models;
using elrevio;

namespace ZenreBex.Models
{
    public class ProductModelServer : CommandModels.ProductModel, ICrud
    {
        public string LastErrorMessage
        {
            set;
            get;
        }
        public string LastErrorMessageDetails
        {
            set;
            get;
        }
        /// <summary>
        /// Builds the repository model with one ArtikelIdentModel per entry in Idents, then creates
        /// it; Id is not read back afterwards.
        /// </summary>
        public int Create()
        {
            try
            {
                EprdEditDBRepository.Models.ArtikelModel mArtikel = new EprdEditDBRepository.Models.ArtikelModel
                {
                    Id = this.Id,
                    ArtikelTyp_Code = this.ProductTypeCode,
                    Hersteller_Code = this.ProducerCode,
                    Bezeichnung = this.ProductName
                };

                // If Idents is null, enumerating it throws, and the catch below returns -1.
                foreach (CommandModels.ProductIdentModel mIdent in this.Idents)
                {
                    mArtikel.Idents.Add(new EprdEditDBRepository.Models.ArtikelIdentModel
                    {
                        Ident = mIdent.Ident,
                        IsPrim = mIdent.IsPrimary
                    });
                }

                // The repository result passes through unchanged unless it is negative.
                int iRet = mArtikel.Create();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mArtikel.LastErrorMessage;
                    this.LastErrorMessageDetails = mArtikel.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Anlegen eines internen Artikels.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Loads by Id. Only a result of exactly 1 copies the fields and identifiers into this
        /// object; any other non-negative result is returned and this object stays unchanged.
        /// </summary>
        public int Read()
        {
            try
            {
                ArtikelModel mArtikel = new ArtikelModel()
                {
                    Id = this.Id
                };

                int iRet = mArtikel.Read();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mArtikel.LastErrorMessage;
                    this.LastErrorMessageDetails = mArtikel.LastErrorMessageDetails;

                    return -1;
                }

                if (iRet == 1)
                {
                    this.Id = mArtikel.Id;
                    this.ProducerCode = mArtikel.Hersteller_Code;
                    this.ProductTypeCode = mArtikel.ArtikelTyp_Code;
                    this.ProductName = mArtikel.Bezeichnung;

                    // Identifiers are appended to the existing Idents list, which is not cleared
                    // first, so reading twice into the same object lists each identifier twice.
                    foreach (ArtikelIdentModel mIdent in mArtikel.Idents)
                    {
                        this.Idents.Add(new CommandModels.ProductIdentModel {
                            Ident = mIdent.Ident,
                            IsPrimary = mIdent.IsPrim
                        });
                    }
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Lesen eines internen Artikels.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Uses the same mapping as Create, identifier list included, sent as an update for this
        /// Id; the repository result passes through.
        /// </summary>
        public int Update()
        {
            try
            {
                ArtikelModel mArtikel = new ArtikelModel
                {
                    Id = this.Id,
                    ArtikelTyp_Code = this.ProductTypeCode,
                    Hersteller_Code = this.ProducerCode,
                    Bezeichnung = this.ProductName
                };

                foreach (CommandModels.ProductIdentModel mIdent in this.Idents)
                {
                    mArtikel.Idents.Add(new EprdEditDBRepository.Models.ArtikelIdentModel
                    {
                        Ident = mIdent.Ident,
                        IsPrim = mIdent.IsPrimary
                    });
                }

                int iRet = mArtikel.Update();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mArtikel.LastErrorMessage;
                    this.LastErrorMessageDetails = mArtikel.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren eines internen Artikels.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Deletes by Id and passes the repository result through.
        /// </summary>
        public int Delete()
        {
            try
            {
                ArtikelModel mArtikel = new ArtikelModel
                {
                    Id = this.Id
                };

                int iRet = mArtikel.Delete();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mArtikel.LastErrorMessage;
                    this.LastErrorMessageDetails = mArtikel.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Löschen eines interen Artikels.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
    }
}
