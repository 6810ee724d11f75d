/*
 * Drives the service end to end through its SOAP contract. The first test to touch Client prepares
 * the test database, starts the hosts and builds the channel, and every test then calls contract
 * methods and checks their results and faults. For surgeons and clients, a repository failure
 * reaches the caller as a FaultException<string> whose reason carries the same text as the
 * repository's LastErrorMessage. Successful calls return the same codes that the repository tests
 * assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using EprdEditServiceContracts;
using EprdEditServiceContracts.CommandModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Back-end jobs over SOAP: the service started by the program's own StartHost, the registry
    /// stand-ins by theirs, and a client built on the service contract.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Lazy defers setup until first use and, in its default thread-safe mode, runs it only
        /// once, so the hosts are never started twice.
        /// </summary>
        private static readonly Lazy<IEprdEditService> Service = new Lazy<IEprdEditService>(() =>
        {
            TestDatabase.EnsureCreated();
            TestDatabase.EnsureMandant();
            ZenreBex.Program.StartHost();
            Stubs.StubHost.StartHosts();
            // A channel built from the shared contract over BasicHttpBinding on the fixed local
            // address.
            return new ChannelFactory<IEprdEditService>(new BasicHttpBinding(), "http://localhost:8740/EprdEditService").CreateChannel();
        });

        private static IEprdEditService Client => Service.Value;

        private static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Assert.Throws requires exactly FaultException&lt;string&gt;; the fault's reason text is
        /// then searched for the expected message.
        /// </summary>
        private static void AssertFault(string reason, Action call)
        {
            var fault = Assert.Throws<FaultException<string>>(call);
            Assert.Contains(reason, fault.Reason.ToString());
        }

        [Fact]
        public void Users()
        {
            // RoleCodes maps a role code to its name; the name is sent empty and comes back as
            // Erfasser.
            var user = new TypistModel { Id = NewId(), Name = "Service Nutzer", User = "svc_user", Password = "pw", RoleCodes = { { "2", "" } } };
            Assert.Equal(1, Client.CreateTypist(user));
            // The duplicate-login fault carries the name of the database constraint.
            AssertFault("erfasser_benutzer_key", () => Client.CreateTypist(new TypistModel { Id = NewId(), Name = "Doppelt", User = "svc_user", Password = "pw" }));

            var read = Client.ReadTypist(new TypistModel { User = "svc_user" });
            Assert.Equal(user.Id, read.Id);
            Assert.Equal("Erfasser", read.RoleCodes["2"]);
            read.Name = "Neuer Name";
            Assert.Equal(1, Client.UpdateTypist(read));
            Assert.Equal("Neuer Name", Client.ReadTypist(new TypistModel { Id = user.Id }).Name);

            Assert.False(Client.TypistIsInUse(user));
            // LockTypist returns 0, and the user then reads Locked as 1; an unknown id becomes a
            // fault.
            Assert.Equal(0, Client.LockTypist(user));
            Assert.Equal(1, Client.ReadTypist(new TypistModel { Id = user.Id }).Locked);
            Assert.Throws<FaultException<string>>(() => Client.LockTypist(new TypistModel { Id = "unbekannt" }));
            Assert.Equal(1, Client.DeleteTypist(user));
        }

        [Fact]
        public void Surgeons()
        {
            var surgeon = new SurgeonModel { Id = NewId(), Title = "Dr.", Firstname = "Sven", Name = "Service" };
            Assert.Equal(0, Client.CreateSurgeon(surgeon));
            surgeon.Name = "Service-Neu";
            Assert.Equal(0, Client.UpdateSurgeon(surgeon));
            Assert.Equal("Service-Neu", Client.ReadSurgeon(new SurgeonModel { Id = surgeon.Id }).Name);
            Assert.Equal(0, Client.DeleteSurgeon(surgeon));
            AssertFault("Es wurden kein Datensatz gelöscht.", () => Client.DeleteSurgeon(surgeon));
        }

        [Fact]
        public void Mandant()
        {
            var mandant = Client.ReadMandant(new MandantModel());
            Assert.Equal("260000001", mandant.IkNr);
            Assert.Equal(0, Client.UpdateMandant(mandant));
            AssertFault("Fehler beim Erstellen der Mandatendaten.", () => Client.CreateMandant(mandant));
            // A client with a new id is accepted and returns 0, unlike the duplicate above.
            Assert.Equal(0, Client.CreateMandant(new MandantModel { Id = NewId(), MandantNr = "2", MandantName = "Zweiter", LicenceKey = "", IkNr = "260000002", BsNr = 2, Standort = "02" }));
        }

        [Fact]
        public void InternalArticles()
        {
            var product = new ProductModel { Id = NewId(), ProductTypeCode = "A03", ProducerCode = "H02", ProductName = "Knie Service" };
            product.Idents.Add(new ProductIdentModel { Ident = "SVC-1", IsPrimary = 1 });
            Assert.Equal(1, Client.CreateProduct(product));
            // Creating the same product id again fails with the article create message.
            AssertFault("Fehler beim Anlegen eines internen Artikels.", () => Client.CreateProduct(product));

            var read = Client.ReadProduct(new ProductModel { Id = product.Id });
            Assert.Equal("SVC-1", read.Idents.Single().Ident);
            // UpdateProduct saves the added ident, so two idents are read back.
            read.Idents.Add(new ProductIdentModel { Ident = "SVC-2", IsPrimary = 0 });
            Assert.Equal(1, Client.UpdateProduct(read));
            Assert.Equal(2, Client.ReadProduct(new ProductModel { Id = product.Id }).Idents.Count);
            Assert.Equal(1, Client.DeleteProduct(product));
        }

        [Fact]
        public void KeyLists()
        {
            // An empty filter returns all five key lists, each mapping a code to its text, and the
            // lowercase filter hersteller still finds the producer list.
            Assert.Equal(new[] { "Artikeltyp", "Erfasserrolle", "Gelenk", "Geschlecht", "Hersteller" }, Client.ReadKeyList("").Keys.OrderBy(k => k));
            Assert.Equal("Muster Implantate AG", Client.ReadKeyList("hersteller")["Hersteller"]["H02"]);
        }

        private static EprdRevocationModel NewRevocation(string insuranceNr)
        {
            return new EprdRevocationModel { Id = NewId(), FkTypist = "00000000-0000-0000-0000-000000000001", State = 1, CreationTS = DateTime.Now, InsuranceInstitutionNr = "109519005", InsuranceNr = insuranceNr, Birthday = new DateTime(1948, 2, 3), SexCode = "1", AssentReg = 1 };
        }

        [Fact]
        public void RevocationsAreSentWithWarningAndError()
        {
            // A fresh random insurance number makes the first send a new patient each run, so it
            // gets no warning.
            string insuranceNr = "R" + Guid.NewGuid().ToString("N").Substring(0, 9);
            var first = NewRevocation(insuranceNr);
            Assert.Equal(0, Client.CreateRevocation(first));
            first.AssentSave = 1;
            first.ChangeTS = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.Equal(0, Client.UpdateRevocation(first));
            var updated = Client.ReadRevocation(new EprdRevocationModel { Id = first.Id });
            Assert.Equal(1, updated.AssentSave);
            Assert.Equal(first.ChangeTS, updated.ChangeTS);
            // A clean send returns an empty string, moves the state to 5 and sets TransferTS.
            Assert.Equal("", Client.SendRevocation(first));
            var sent = Client.ReadRevocation(first);
            Assert.Equal(5, sent.State);
            Assert.NotNull(sent.TransferTS);

            // same patient, same transfer number: the registry accepts it with a warning
            var second = NewRevocation(insuranceNr);
            Client.CreateRevocation(second);
            Assert.Equal("Für diese Transfernummer liegt bereits ein Widerruf vor.", Client.SendRevocation(second));
            Assert.Equal(5, Client.ReadRevocation(second).State);

            // no insurance number, no transfer number: the registry refuses it
            var third = NewRevocation("");
            Client.CreateRevocation(third);
            // The refused send leaves the revocation at state 1.
            AssertFault("Fehler beim Senden eines Widerrufs.", () => Client.SendRevocation(third));
            Assert.Equal(1, Client.ReadRevocation(third).State);

            Assert.Equal(0, Client.DeleteRevocation(third));
            AssertFault("Es wurden kein Datensatz gelöscht.", () => Client.DeleteRevocation(third));
        }

        [Fact]
        public void DisclosuresAreSent()
        {
            var disclosure = new EprdDisclosureModel { FkTypist = "00000000-0000-0000-0000-000000000001", State = 1, CreationTS = DateTime.Now, NamePat = "Muster, Max", InsuranceNr = "D123456789", Birthday = new DateTime(1951, 7, 8), SexCode = "1" };
            // CreateDisclosure returns the new numeric id rather than a status code.
            disclosure.Id = Client.CreateDisclosure(disclosure);
            Assert.True(disclosure.Id > 0);
            disclosure.NamePat = "Muster, Moritz";
            disclosure.ChangeTS = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.Equal(0, Client.UpdateDisclosure(disclosure));
            Assert.Equal(disclosure.ChangeTS, Client.ReadDisclosure(new EprdDisclosureModel { Id = disclosure.Id }).ChangeTS);

            // Sending returns the request number, which is stored as RequestNr along with state 5;
            // the earlier name change is kept.
            string requestNr = Client.SendDisclosure(disclosure);
            Assert.StartsWith("SA-", requestNr);
            var read = Client.ReadDisclosure(new EprdDisclosureModel { Id = disclosure.Id });
            Assert.Equal(requestNr, read.RequestNr);
            Assert.Equal("Muster, Moritz", read.NamePat);
            Assert.Equal(5, read.State);
            Assert.Equal(0, Client.DeleteDisclosure(disclosure));
            AssertFault("Es wurden kein Datensatz gelöscht.", () => Client.DeleteDisclosure(disclosure));
        }

        [Fact]
        public void ArticleSearch()
        {
            var result = Client.FindArticle("4012345000011");
            Assert.Equal("4012345000011", result.RefNumber);
            var product = result.Products.Single();
            Assert.Equal("Beispiel Orthopädie GmbH", product.Producer);
            // The product's idents come back with the primary one first.
            Assert.Equal(new[] { 1, 0 }, product.Idents.Select(i => i.IsPrimary));
            // An unknown reference yields an empty result with FoundProducts 0 rather than a
            // fault.
            Assert.Equal(0, Client.FindArticle("gibt-es-nicht").FoundProducts);
        }

        [Fact]
        public void RegistryCommands()
        {
            Client.SendCaseData("<falldaten><fall khintkennz=\"KH-1\"><operation opnummer=\"1\"/></fall></falldaten>");
            var plausi = Client.CheckOpPlausi("<opdaten><operation opnummer=\"1\"><artikel nr=\"A\"/></operation><operation opnummer=\"2\"/></opdaten>");
            // The only warning is keyed 2, the opnummer of the operation that has no artikel
            // element.
            Assert.Equal("2", plausi.Warnings.Single().Key);
            Client.RequestJointStatus("0011223344556677");
            Client.SendCancellation("<stornodaten><fall khintkennz=\"KH-1\"/></stornodaten>");
            // Input that is not well-formed XML comes back as a fault.
            Assert.Throws<FaultException<string>>(() => Client.SendCancellation("<kein xml"));
        }
    }
}
