/*
 * Runs the data layer against a live PostgreSQL test database. Most tests write model objects
 * through their own Create, Update, Read and Delete methods, then open an EprdEditDBHandler to
 * check search, paging and lookup queries, closing it in a finally block. Helpers build Guid ids
 * and in-memory user and case graphs, so rows are added beside the seeded data. The asserted
 * return codes differ by model: some report success as 1 and a missing row as 0, others success as
 * 0 and failure as -1, and the tests pin these conventions down.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using elrevio;
using EprdEditDBRepository;
using EprdEditDBRepository.Models;
using Xunit;

namespace Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the database setup check runs before each
        /// test method.
        /// </summary>
        public RepositoryTests()
        {
            TestDatabase.EnsureCreated();
        }

        /// <summary>
        /// Guid ids keep rows created in one run apart from rows already in the database.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Builds a search request with up to two criteria; every request also carries a third
        /// patient-name criterion whose value is a single space. zeilen is the page size and seite
        /// the page counted from 1, so zeilen 2 and seite 2 over three matches return only the
        /// third.
        /// </summary>
        private static SuchModel Filter(string feld1, string wert1, string feld2 = null, string wert2 = null, int zeilen = 10, int seite = 1)
        {
            return new SuchModel { SuchFeld1 = feld1, SuchWert1 = wert1, SuchFeld2 = feld2, SuchWert2 = wert2, SuchFeld3 = "optPatName", SuchWert3 = " ", ZeilenProSeite = zeilen, AnzeigeSeite = seite };
        }

        /// <summary>
        /// Creates a user with role code 2 and password geheim, failing the calling test with the
        /// model's last error text when Create does not return 1; later checks read role 2 back as
        /// Erfasser and the password as its salted MD5 hash.
        /// </summary>
        public static ErfasserModel NewUser(string benutzer, int gesperrt = 0)
        {
            var user = new ErfasserModel { Id = NewId(), Name = "Name " + benutzer, Benutzer = benutzer, Passwort = "geheim", Gesperrt = gesperrt };
            user.Rollen.Add(new RolleModel { Code = "2" });
            Assert.True(user.Create() == 1, user.LastErrorMessage);
            return user;
        }

        /// <summary>
        /// Builds an unsaved article for the given operation; passing an existing id creates a
        /// duplicate, which the rollback test uses to force a failure.
        /// </summary>
        private static OPArtikelModel NewOpArticle(string opId, int lfdNr, string id = null)
        {
            return new OPArtikelModel { Id = id ?? NewId(), FkEprdOperation = opId, LfdNr = lfdNr, ArtikelNr = "ART-" + lfdNr, ArtikelTyp_Code = "A01", Hersteller_Code = "H01", Bezeichnung = "Schaft", Menge = 1, Einheit_Code = "1" };
        }

        /// <summary>
        /// Builds an unsaved case with opCount operations numbered from 1, each holding
        /// articlesPerOp articles numbered from 1 with article numbers ART-1, ART-2 and so on.
        /// Child foreign keys come from the parent ids set here, and nothing reaches the database
        /// until Create is called.
        /// </summary>
        private static FallModel NewCase(string userId, string khKennz, int status, string nachname, int opCount, int articlesPerOp)
        {
            var fall = new FallModel
            {
                Id = NewId(), FkErfasser = userId, ErstelltAm = DateTime.Now, Status = status, SatzId = "S1", AufnDatum = new DateTime(2024, 3, 1),
                KhIntKennz = khKennz, KKPat = "109519005", VNrPat = "A123456789", GebDatumPat = new DateTime(1950, 6, 15), Geschlecht_Code = "2",
                EwReg = 1, EwFrueh = 1, EwSpei = 1, Vorname = "Erika", Nachname = nachname
            };
            for (int o = 1; o <= opCount; o++)
            {
                var op = new OperationModel { Id = NewId(), FkEprdFall = fall.Id, OPNummer = o, OPDatum = new DateTime(2024, 3, 2), Gelenk_Code = "H", Seite_Code = "R", ArtEingriff_Code = "1" };
                for (int a = 1; a <= articlesPerOp; a++)
                    op.OPArtikel.Add(NewOpArticle(op.Id, a));
                fall.Operationen.Add(op);
            }
            return fall;
        }

        [Fact]
        public void HandlerNestsOpenAndTransactionsAndReadsVersion()
        {
            // The low-level handler opens a connection from the appSettings server, port and
            // database values; the using block disposes it right after the state check.
            using (var con = new PostgreSQLHandler(ConfigurationManager.AppSettings["server"], ConfigurationManager.AppSettings["port"], ConfigurationManager.AppSettings["database"], "eprdedit", "eprdedit").Open())
                Assert.Equal(ConnectionState.Open, con.State);

            var handler = new EprdEditDBHandler();
            // OpenDB nests: after two opens, the first CloseDB(true) leaves the connection open
            // and only the second closes it.
            handler.OpenDB();
            handler.OpenDB();
            // The seeded database reports version 4.0; inside the transaction, the two inserted
            // rows make 4.2 the current version.
            Assert.Equal("4.0", handler.GetCurrentDBVersion());
            // Transactions nest too: the inner CommitTransaction and CloseTransaction leave the
            // outer transaction running, so IsInTransaction stays true. The outer
            // RollbackTransaction then discards the inner commit as well, which the later surgeon
            // lookup confirms.
            handler.StartTransaction();
            handler.StartTransaction();
            handler.ExecuteScript("insert into operateur(id, nachname) values ('tx-rollback', 'Transaktion')");
            handler.ExecuteScript("insert into dbversion(id, version) values (2, '4.1'), (3, '4.2')");
            Assert.Equal("4.2", handler.GetCurrentDBVersion());
            handler.CommitTransaction();
            handler.CloseTransaction();
            Assert.True(handler.IsInTransaction());
            handler.RollbackTransaction();
            handler.CloseTransaction();
            Assert.False(handler.IsInTransaction());
            handler.CloseDB(true);
            Assert.Equal(ConnectionState.Open, handler.Connection.State);
            handler.CloseDB(true);
            Assert.Equal(ConnectionState.Closed, handler.Connection.State);

            handler.OpenDB();
            // The surgeon inserted inside the rolled-back transaction must be gone.
            Assert.DoesNotContain(handler.GetAlleOperateure(), o => o.Id == "tx-rollback");
            // A failing script surfaces as plain Exception, the exact type that Assert.Throws
            // checks.
            Assert.Throws<Exception>(() => handler.ExecuteScript("select * from gibt_es_nicht"));
            handler.CloseDB(true);
        }

        [Fact]
        public void UsersWithRolesInUseLockAndSearch()
        {
            var anna = NewUser("suche_anna");
            var bernd = NewUser("suche_bernd");
            NewUser("suche_carla");
            // A second user with an existing login name is refused with -1.
            Assert.Equal(-1, new ErfasserModel { Id = NewId(), Benutzer = "suche_anna", Passwort = "x" }.Create());
            // Sperren returns 0 when it locks a user and -1 for an unknown id; bernd later turns
            // out to be the only locked suche_ user.
            Assert.Equal(0, bernd.Sperren());
            Assert.Equal(-1, new ErfasserModel { Id = "unbekannt" }.Sperren());

            // The lookup by login name ignores case, and Read returns 1 when the user is found and
            // 0 otherwise.
            var read = new ErfasserModel { Benutzer = "SUCHE_ANNA" };
            Assert.Equal(1, read.Read());
            Assert.Equal(anna.Id, read.Id);
            // Create stored the salted MD5 hash of geheim, not the plain password.
            Assert.Equal(CipherFunctions.ComputeSaltedMD5Hash("geheim"), read.Passwort);
            Assert.Equal("Erfasser", read.Rollen.Single().Bezeichnung);
            Assert.Equal(0, new ErfasserModel { Id = "unbekannt" }.Read());

            // The same user is updated twice and the later update from anna wins. Its empty
            // password keeps the stored hash, and its role list replaces the old one with codes 1
            // and 2.
            read.Name = "Anna Alt";
            Assert.Equal(1, read.Update());
            anna.Name = "Anna Neu";
            anna.Passwort = "";
            anna.Rollen.Clear();
            anna.Rollen.Add(new RolleModel { Code = "1" });
            anna.Rollen.Add(new RolleModel { Code = "2" });
            Assert.Equal(1, anna.Update());

            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                var byName = handler.GetErfasserByName("suche_anna");
                Assert.Equal("Anna Neu", byName.Name);
                Assert.Equal(CipherFunctions.ComputeSaltedMD5Hash("geheim"), byName.Passwort);
                Assert.Equal(new[] { "1", "2" }, byName.Rollen.Select(r => r.Code).OrderBy(c => c));
                Assert.Null(handler.GetErfasserByName("fehlt"));
                // Expects the seeded admin user, holding exactly the Administrator role.
                Assert.Contains(handler.GetAlleErfasser(), e => e.Benutzer == "admin" && e.Rollen.Single().Bezeichnung == "Administrator");

                // The display-name search ignores case. After her rename, anna no longer matches
                // name suche, so the first hit is bernd.
                Assert.Equal("Name suche_bernd", handler.GetErfasser(Filter("optDisplayName", "name suche")).Zeilen.First().Name);
                var locked = handler.GetErfasser(Filter("optUserName", "suche_", "optLocked", "Ja"));
                Assert.Equal("suche_bernd", locked.Zeilen.Single().Benutzer);
                // Three suche_ users at two rows per page leave one row, suche_carla, on page 2,
                // while AnzahlGefilterteZeilen still counts all three.
                var page2 = handler.GetErfasser(Filter("optUserName", "suche_", zeilen: 2, seite: 2));
                Assert.Equal(3, page2.AnzahlGefilterteZeilen);
                Assert.Equal("suche_carla", page2.Zeilen.Single().Benutzer);
            }
            finally
            {
                handler.CloseDB(true);
            }

            // A user counts as in use once a revocation references it; WiderrufModel.Create
            // reports success as 0.
            Assert.False(anna.IstInVerwendung());
            Assert.Equal(0, new WiderrufModel { Id = NewId(), FkErfasser = anna.Id, ErstelltAm = DateTime.Now, KKPat = "", VNrPat = "", GebDatumPat = DateTime.Today, Geschlecht_Code = "1" }.Create());
            Assert.True(anna.IstInVerwendung());
            // Delete returns the number of removed users: 1 the first time, then 0 once the row is
            // gone.
            Assert.Equal(1, bernd.Delete());
            Assert.Equal(0, bernd.Delete());
        }

        [Fact]
        public void SurgeonsCrudAndSearch()
        {
            var dr = new OperateurModel { Id = NewId(), Titel = "Dr.", Vorname = "Otto", Nachname = "Opsuche-A" };
            // OperateurModel reports success as 0 and a duplicate id as -1.
            Assert.Equal(0, dr.Create());
            Assert.Equal(0, new OperateurModel { Id = NewId(), Vorname = "Olga", Nachname = "Opsuche-B" }.Create());
            Assert.Equal(0, new OperateurModel { Id = NewId(), Titel = "Prof.", Vorname = "Otto", Nachname = "Opsuche-C" }.Create());
            Assert.Equal(-1, new OperateurModel { Id = dr.Id }.Create());

            dr.Nachname = "Opsuche-A2";
            Assert.Equal(0, dr.Update());
            var read = new OperateurModel { Id = dr.Id };
            Assert.Equal(0, read.Read());
            Assert.Equal("Opsuche-A2", read.Nachname);
            var unknown = new OperateurModel { Id = "unbekannt", Nachname = "bleibt" };
            // Read returns 0 for an unknown id just as for a found one, and it leaves the object's
            // fields untouched.
            Assert.Equal(0, unknown.Read());
            Assert.Equal("bleibt", unknown.Nachname);

            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                Assert.Contains(handler.GetAlleOperateure(), o => o.Nachname == "Opsuche-A2");
                // Three Opsuche surgeons match by last name, and adding first name otto keeps A2
                // and C. The pattern ops* with a star also matches, and together with title prof
                // only C remains.
                Assert.Equal(3, handler.GetOperateure(Filter("optLastName", "opsuche")).AnzahlGefilterteZeilen);
                Assert.Equal(2, handler.GetOperateure(Filter("optLastName", "opsuche", "optFirstName", "otto")).AnzahlGefilterteZeilen);
                Assert.Equal("Opsuche-C", handler.GetOperateure(Filter("optTitle", "prof", "optLastName", "ops*")).Zeilen.Single().Nachname);
                Assert.Equal("Opsuche-C", handler.GetOperateure(Filter("optLastName", "opsuche", zeilen: 2, seite: 2)).Zeilen.Single().Nachname);
            }
            finally
            {
                handler.CloseDB(true);
            }

            // A second Delete finds no row, so it returns -1 and sets the no-record message.
            Assert.Equal(0, dr.Delete());
            Assert.Equal(-1, dr.Delete());
            Assert.Equal("Es wurden kein Datensatz gelöscht.", dr.LastErrorMessage);
        }

        [Fact]
        public void InternalArticlesCrudFindExistsAndSearch()
        {
            var schaft = new ArtikelModel { Id = NewId(), ArtikelTyp_Code = "A01", Hersteller_Code = "H01", Bezeichnung = "Schaft Gr. 12" };
            schaft.Idents.Add(new ArtikelIdentModel { Ident = "INT-1001", IsPrim = 1 });
            schaft.Idents.Add(new ArtikelIdentModel { Ident = "INT-1001-B", IsPrim = 0 });
            // ArtikelModel reports success as 1, and the idents, one of them marked primary, are
            // saved with the article.
            Assert.Equal(1, schaft.Create());
            var pfanne = new ArtikelModel { Id = NewId(), ArtikelTyp_Code = "A02", Hersteller_Code = "H02", Bezeichnung = "Pfanne 52" };
            pfanne.Idents.Add(new ArtikelIdentModel { Ident = "INT-2002", IsPrim = 1 });
            Assert.Equal(1, pfanne.Create());
            Assert.Equal(-1, new ArtikelModel { Id = schaft.Id, Bezeichnung = "doppelt" }.Create());

            var read = new ArtikelModel { Id = schaft.Id };
            Assert.Equal(1, read.Read());
            Assert.Equal(new[] { "INT-1001", "INT-1001-B" }, read.Idents.Select(i => i.Ident).OrderBy(i => i));
            Assert.Equal(0, new ArtikelModel { Id = "unbekannt" }.Read());

            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                // The ident lookup ignores case. It returns the whole article with all of its
                // idents, and with producer and type names resolved from codes H01 and A01.
                var found = handler.FindIntArtikel("int-1001-b").Single();
                Assert.Equal("Beispiel Orthopädie GmbH", found.Hersteller);
                Assert.Equal("Hüftschaft", found.ArtikelTyp);
                Assert.Equal(2, found.Idents.Count);
                Assert.Empty(handler.FindIntArtikel("INT-9999"));
                // IntArtikelExists is true when any listed ident belongs to an article of the
                // given producer; INT-2002 belongs to H02, so asking for H01 gives false.
                Assert.True(handler.IntArtikelExists(new[] { "X", "INT-2002" }, "H02"));
                Assert.False(handler.IntArtikelExists(new[] { "INT-2002" }, "H01"));

                // Both articles of this test match int-*. Narrowed by producer muster*, only the
                // H02 article remains, reported with its primary ident.
                Assert.Equal(2, handler.GetIntArtikel(Filter("optArticleNr", "int-*")).AnzahlGefilterteZeilen);
                var muster = handler.GetIntArtikel(Filter("optArticleNr", "int-*", "optProducer", "muster*")).Zeilen.Single();
                Assert.Equal("INT-2002", muster.PrimArtikelIdent);
                Assert.Equal("Hüftpfanne", handler.GetIntArtikel(Filter("optArticleType", "hüftp*", "optArticleName", "pfanne*")).Zeilen.Single().ArtikelTyp);
                // With one row per page, page 2 holds the second match, Pfanne 52.
                Assert.Equal("Pfanne 52", handler.GetIntArtikel(Filter("optArticleNr", "int-*", zeilen: 1, seite: 2)).Zeilen.Single().Bezeichnung);
            }
            finally
            {
                handler.CloseDB(true);
            }

            // Update replaces the ident list, so only INT-1003 is read back afterwards.
            schaft.Idents.Clear();
            schaft.Idents.Add(new ArtikelIdentModel { Ident = "INT-1003", IsPrim = 1 });
            Assert.Equal(1, schaft.Update());
            read = new ArtikelModel { Id = schaft.Id };
            read.Read();
            Assert.Equal("INT-1003", read.Idents.Single().Ident);
            // An article with only a type code, and no name, producer or idents, can still be
            // created, updated and deleted.
            var ohneText = new ArtikelModel { Id = NewId(), ArtikelTyp_Code = "A01" };
            Assert.Equal(1, ohneText.Create());
            Assert.Equal(1, ohneText.Update());
            Assert.Equal(1, ohneText.Delete());
            Assert.Equal(1, schaft.Delete());
            // Deleting again affects no row and returns 0.
            Assert.Equal(0, schaft.Delete());
        }

        [Fact]
        public void KeysClientAndKeyList()
        {
            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                // The five key tables are ordered by id. Id 3 is Gelenk, so AddSchluesselWert(3,
                // ...) adds the value S beside H and K.
                Assert.Equal(new[] { "Geschlecht", "Erfasserrolle", "Gelenk", "Hersteller", "Artikeltyp" }, handler.GetSchluessel().OrderBy(s => s.Id).Select(s => s.Name));
                handler.AddSchluesselWert(3, "S", "Schulter");
                Assert.Equal(new[] { "H", "K", "S" }, handler.GetSchluessel("Gelenk").Single().SchluesselWerte.Select(w => w.Code));
            }
            finally
            {
                handler.CloseDB(true);
            }

            // The filter matches the key name regardless of case. SchluesselListeModel.Read
            // reports success as 0, and the Artikeltyp list holds three values.
            var list = new SchluesselListeModel { SchluesselFilter = "artikeltyp" };
            Assert.Equal(0, list.Read());
            Assert.Equal(3, list.Single().SchluesselWerte.Count);
            list = new SchluesselListeModel();
            list.Read();
            Assert.Equal(5, list.Count);

            // EnsureMandant makes sure a client row exists before it is read and updated.
            TestDatabase.EnsureMandant();
            var mandant = new MandantModel();
            Assert.Equal(1, mandant.Read());
            mandant.Standort = "02";
            Assert.Equal(1, mandant.Update());
            handler.OpenDB();
            Assert.Equal("02", handler.GetMandant().Standort);
            handler.CloseDB(true);
            // Updating an unknown id changes no row and returns 0.
            mandant.Id = "unbekannt";
            Assert.Equal(0, mandant.Update());
            // Creating with id mandant-1 is expected to clash with the existing client row,
            // failing with -1 and the create error text.
            var duplicate = new MandantModel { Id = "mandant-1" };
            Assert.Equal(-1, duplicate.Create());
            Assert.Equal("Fehler beim Erstellen der Mandatendaten.", duplicate.LastErrorMessage);
            // Client rows cannot be deleted through the model.
            Assert.Throws<NotSupportedException>(() => mandant.Delete());
        }

        [Fact]
        public void CasesWithOperationsStatusStampsAndSearch()
        {
            var user = NewUser("fall_user");
            // fall1 gets two operations, but its second loses its articles; fall2 gets one empty
            // operation and fall3 none. Their statuses 3, 6 and 1 feed the status filters below.
            var fall1 = NewCase(user.Id, "KH-FALL-1", 3, "Schmidt", 2, 2);
            fall1.Operationen[1].OPArtikel.Clear();
            var fall2 = NewCase(user.Id, "KH-FALL-2", 6, "Meier", 1, 0);
            var fall3 = NewCase(user.Id, "KH-FALL-3", 1, "Meier", 0, 0);
            foreach (var fall in new[] { fall1, fall2, fall3 })
                Assert.Equal(1, fall.Create());

            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                // Operations and their articles come back ordered by OPNummer and LfdNr.
                var byId = handler.GetFallById(fall1.Id);
                Assert.Equal(new[] { 1, 2 }, byId.Operationen.Select(o => o.OPNummer));
                Assert.Equal(new[] { 1, 2 }, byId.Operationen[0].OPArtikel.Select(a => a.LfdNr));
                // For an unknown case id the handler throws plain Exception, whereas
                // FallModel.Read returns -1.
                Assert.Throws<Exception>(() => handler.GetFallById("unbekannt"));

                // one row per operation: fall1 twice, fall2 and fall3 once
                var all = handler.GetFaelle(Filter("optKHIntKennz", "kh-fall-*"), "(1,3,6)");
                Assert.Equal(4, all.AnzahlGefilterteZeilen);
                // Every case here has birth date 15 June 1950 and admission date 1 March 2024.
                // That is 2024 minus 1950, or 74, less one because the birthday has not yet been
                // reached, so any row gives 73.
                Assert.Equal(73, all.Zeilen.First().AlterAufn);
                // The patient name is shown as Nachname, Vorname, and only fall2 is both Meier and
                // at status 6.
                Assert.Equal("Meier, Erika", handler.GetFaelle(Filter("optKHIntKennz", "kh-fall-*", "optPatName", "meier"), "(6)").Zeilen.Single().PatName);
                // Only fall1's first operation holds ART-2, since its second was cleared, and
                // fall1 alone has status 3.
                Assert.Equal(fall1.Id, handler.GetFaelle(Filter("optArtNr", "art-2", "optErfasser", "name fall_user"), "(3)").Zeilen.Single().Id);
                // Four rows at page size 2 leave two rows on page 2.
                Assert.Equal(2, handler.GetFaelle(Filter("optKHIntKennz", "kh-fall-*", zeilen: 2, seite: 2), "(1,3,6)").Zeilen.Count);

                // Locking sets the case status to 8.
                handler.LockEprdCase(fall3.Id);
                Assert.Equal(8, handler.GetFallById(fall3.Id).Status);
            }
            finally
            {
                handler.CloseDB(true);
            }

            var due = new List<string>();
            // GetFaelleZurUebertragung fills the list and returns 1. fall1 and fall2 are listed,
            // but fall3, now at status 8, is not.
            Assert.Equal(1, fall1.GetFaelleZurUebertragung(due));
            Assert.Contains(fall1.Id, due);
            Assert.Contains(fall2.Id, due);
            Assert.DoesNotContain(fall3.Id, due);

            var byKey = new FallModel();
            // ReadForKhIntKennz returns 1 and loads the id when the key exists and 0 when it does
            // not, whereas Read of an unknown id returns -1.
            Assert.Equal(1, byKey.ReadForKhIntKennz("KH-FALL-2"));
            Assert.Equal(fall2.Id, byKey.Id);
            Assert.Equal(0, new FallModel().ReadForKhIntKennz("KH-FEHLT"));
            Assert.Equal(-1, new FallModel { Id = "unbekannt" }.Read());

            // After ChangeStatus(4) and UpdateGesendetAm, the stored status is 5 and Uebertragen
            // is 1. UpdateStorniertAm then sets status 7 and clears Active_Flag.
            Assert.Equal(1, fall2.ChangeStatus(4));
            Assert.Equal(1, fall2.UpdateGesendetAm(DateTime.Now));
            var read = new FallModel { Id = fall2.Id };
            read.Read();
            Assert.Equal(5, read.Status);
            Assert.Equal(1, read.Uebertragen);
            Assert.Equal(1, fall2.UpdateStorniertAm(DateTime.Now));
            read = new FallModel { Id = fall2.Id };
            read.Read();
            Assert.Equal(7, read.Status);
            Assert.Equal(0, read.Active_Flag);

            fall1.Info = "geändert";
            fall1.Version = 3;
            // Update writes null fields as null and keeps the case's two operations; Valide was
            // never set and reads back as null.
            fall1.EwKhAw = null;
            Assert.Equal(1, fall1.Update());
            read = new FallModel { Id = fall1.Id };
            Assert.Equal(1, read.Read());
            Assert.Equal("geändert", read.Info);
            Assert.Equal(3, read.Version);
            Assert.Null(read.Valide);
            Assert.Null(read.EwKhAw);
            Assert.Equal(2, read.Operationen.Count);

            var artikel = new OPArtikelModel { Id = fall1.Operationen[0].OPArtikel[1].Id };
            Assert.Equal(1, artikel.Read());
            // Because the values are compared as objects, Menge must read back as the decimal 1m;
            // an int 1 would not be equal.
            Assert.Equal(new object[] { fall1.Operationen[0].Id, 2, "ART-2", 1m }, new object[] { artikel.FkEprdOperation, artikel.LfdNr, artikel.ArtikelNr, artikel.Menge });
            Assert.Equal(0, new OPArtikelModel { Id = "unbekannt" }.Read());

            // OPArtikelModel.Create reports success as 0, and the new article lands in the second
            // operation, which was empty until now.
            Assert.Equal(0, NewOpArticle(fall1.Operationen[1].Id, 1).Create());
            read = new FallModel { Id = fall1.Id };
            read.Read();
            Assert.Single(read.Operationen[1].OPArtikel);
            Assert.Equal(1, fall1.Delete());
        }

        [Fact]
        public void CaseIsRolledBackWhenAnArticleFails()
        {
            // The second operation gets an article that reuses the id of its first article, so the
            // insert hits a duplicate key.
            var fall = NewCase(NewUser("rollback_user").Id, "KH-ROLLBACK", 1, "Roll", 2, 1);
            var op = fall.Operationen[1];
            op.OPArtikel.Add(NewOpArticle(op.Id, 2, op.OPArtikel[0].Id));
            Assert.Equal(-1, fall.Create());
            // 23505 is PostgreSQL's unique-violation code. The case cannot be found afterwards, so
            // the case and operation rows written before the failing article were rolled back with
            // it.
            Assert.Contains("23505", fall.LastErrorMessage);
            Assert.Equal(0, new FallModel().ReadForKhIntKennz("KH-ROLLBACK"));

            op.OPArtikel.RemoveAt(1);
            // Without the duplicate, the same case saves; the failing Update that follows leaves
            // the saved case in place.
            Assert.Equal(1, fall.Create());
            op.OPArtikel.Add(NewOpArticle(op.Id, 2, op.OPArtikel[0].Id));
            Assert.Equal(-1, fall.Update());
            Assert.Equal(1, new FallModel().ReadForKhIntKennz("KH-ROLLBACK"));

            var offline = new EprdEditDBHandler();
            // Port 1 makes the connection fail. The model uses the injected DbHandler, so Read
            // returns -1 with the connection error text.
            offline.Connection.ConnectionString = "server=localhost;port=1;user id=eprdedit;password=eprdedit;database=eprdedit";
            var artikel = new OPArtikelModel { Id = NewId(), DbHandler = offline };
            Assert.Equal(-1, artikel.Read());
            Assert.StartsWith("Fehler beim Verbindungsaufbau!", artikel.LastErrorMessage);
        }

        [Fact]
        public void RevocationsAndDisclosuresCrudAndSearch()
        {
            var user = NewUser("wid_user");
            var widerruf = new WiderrufModel { Id = NewId(), FkErfasser = user.Id, ErstelltAm = DateTime.Now, Status = 1, KKPat = "109519005", VNrPat = "W111", GebDatumPat = new DateTime(1960, 1, 2), Geschlecht_Code = "1", EwReg = 1 };
            // WiderrufModel reports success as 0 and a duplicate id as -1.
            Assert.Equal(0, widerruf.Create());
            Assert.Equal(0, new WiderrufModel { Id = NewId(), FkErfasser = user.Id, ErstelltAm = DateTime.Now, Status = 5, KKPat = "", VNrPat = "W222", GebDatumPat = new DateTime(1970, 1, 2), Geschlecht_Code = "2" }.Create());
            Assert.Equal(-1, new WiderrufModel { Id = widerruf.Id, FkErfasser = user.Id, GebDatumPat = DateTime.Today }.Create());

            widerruf.EwKhAw = 1;
            widerruf.GeaendertAm = DateTime.Now;
            Assert.Equal(0, widerruf.Update());
            var read = new WiderrufModel { Id = widerruf.Id };
            Assert.Equal(0, read.Read());
            Assert.Equal(1, read.EwKhAw);
            Assert.NotNull(read.GeaendertAm);

            // No id is set here: Create fills in a positive numeric id.
            var auskunft = new SelbstauskunftModel { FkErfasser = user.Id, ErstelltAm = DateTime.Now, Status = 1, NamePat = "Auskunft, Anna", VNrPat = "S111", GebDatumPat = new DateTime(1955, 5, 5), Geschlecht_Code = "2" };
            Assert.Equal(0, auskunft.Create());
            Assert.True(auskunft.Id > 0);
            auskunft.AuftragsNummer = "SA-1";
            Assert.Equal(0, auskunft.Update());
            var readAuskunft = new SelbstauskunftModel { Id = auskunft.Id };
            Assert.Equal(0, readAuskunft.Read());
            Assert.Equal("SA-1", readAuskunft.AuftragsNummer);

            var handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                // Both revocations of wid_user match statuses 1 and 5, and W selects the one with
                // sex code 2. The date filter <1965-01-01 keeps the 1960 birth date, and one row
                // per page puts W111 on page 2.
                Assert.Equal(2, handler.GetWiderrufe(Filter("optErfasser", "wid_user"), "(1,5)").AnzahlGefilterteZeilen);
                Assert.Equal("W222", handler.GetWiderrufe(Filter("optErfasser", "wid_*", "optGeschlecht", "W"), "(1,5)").Zeilen.Single().VNrPat);
                Assert.Equal("W111", handler.GetWiderrufe(Filter("optErfasser", "wid_user", "optGebDatum", "<1965-01-01"), "(1)").Zeilen.Single().VNrPat);
                Assert.Equal("W111", handler.GetWiderrufe(Filter("optErfasser", "wid_user", zeilen: 1, seite: 2), "(1,5)").Zeilen.Single().VNrPat);
                // A name prefix plus today's creation date, written as yyyy-MM-dd, finds the
                // disclosure; filtered by status 5, the search finds nothing because its status is
                // 1.
                Assert.Equal("SA-1", handler.GetSelbstAuskuenfte(Filter("optNamePat", "auskunft*", "optErstelltAm", DateTime.Today.ToString("yyyy-MM-dd")), "(1)").Zeilen.Single().AuftrangsNr);
                Assert.Equal(0, handler.GetSelbstAuskuenfte(Filter("optAuftragsNr", "sa-1", "optErfasser", "wid_user"), "(5)").AnzahlGefilterteZeilen);
            }
            finally
            {
                handler.CloseDB(true);
            }

            // Both models return 0 for the first delete and -1 once the row is gone.
            Assert.Equal(0, widerruf.Delete());
            Assert.Equal(-1, widerruf.Delete());
            Assert.Equal(0, auskunft.Delete());
            Assert.Equal(-1, auskunft.Delete());
        }
    }
}
