-- Struktur der EPRD-Edit-Datenbank
CREATE SEQUENCE seqid_schluessel;
CREATE SEQUENCE seqid_schluessel_wert;
CREATE SEQUENCE seqid_artikel_ident;
CREATE SEQUENCE seqid_eprd_selbstauskunft;
CREATE SEQUENCE seqid_eprd_gelenkstatus;

CREATE TABLE dbversion (id integer PRIMARY KEY, version varchar(20) NOT NULL, update_am timestamp DEFAULT now());

CREATE TABLE schluessel (id integer PRIMARY KEY, name varchar(100) NOT NULL);
CREATE TABLE schluessel_wert (id integer PRIMARY KEY, fk_schluessel integer NOT NULL REFERENCES schluessel (id),
  code varchar(50) NOT NULL, bezeichnung varchar(255));

CREATE TABLE mandant (id varchar(40) PRIMARY KEY, mandantennr varchar(50), mandantenname varchar(255), lizenzkey varchar(100),
  iknrkh varchar(20), bsnr integer, standort varchar(50));

CREATE TABLE erfasser (id varchar(40) PRIMARY KEY, name varchar(255), benutzer varchar(100) NOT NULL UNIQUE,
  passwort varchar(100), gesperrt integer NOT NULL DEFAULT 0);
CREATE TABLE erfasser_rolle (id varchar(40) PRIMARY KEY, fk_erfasser varchar(40) NOT NULL REFERENCES erfasser (id) ON DELETE CASCADE,
  erfasser_rolle_code varchar(50) NOT NULL);

CREATE TABLE operateur (id varchar(40) PRIMARY KEY, titel varchar(50), vorname varchar(100), nachname varchar(100));

CREATE TABLE artikel (id varchar(40) PRIMARY KEY, arttyp_code varchar(50), hersteller_code varchar(50), bezeichnung varchar(255));
CREATE TABLE artikel_ident (id integer PRIMARY KEY DEFAULT nextval('seqid_artikel_ident'),
  fk_artikel varchar(40) NOT NULL REFERENCES artikel (id) ON DELETE CASCADE, ident varchar(100) NOT NULL, is_prim integer NOT NULL DEFAULT 0);

CREATE TABLE eprd_fall (id varchar(40) PRIMARY KEY, fk_erfasser varchar(40) NOT NULL, erstelltam timestamp NOT NULL,
  geaendertam timestamp, freigegebenam timestamp, gesendetam timestamp, status integer NOT NULL, satzid varchar(50),
  version integer, aufndatum date NOT NULL, khintkennz varchar(50), kkpat varchar(20), vnrpat varchar(20),
  gebdatumpat date NOT NULL, geschlecht_code varchar(10), ewreg integer, ewfrueh integer, ewspei integer, ewkhaw integer,
  info text, titel varchar(50), vorname varchar(100), nachname varchar(100), strasse varchar(255), plz varchar(10),
  ort varchar(100), valide integer, active_flag integer, uebertragen integer, koerpergroesse integer, koerpergewicht integer);
CREATE TABLE eprd_operation (id varchar(40) PRIMARY KEY, fk_eprd_fall varchar(40) NOT NULL REFERENCES eprd_fall (id) ON DELETE CASCADE,
  opnummer integer NOT NULL, opdatum date NOT NULL, gelenk_code varchar(10), seite_code varchar(10), arteingriff_code varchar(10),
  vorop_code varchar(10), wechselgrund_code varchar(10), freitext text, zweizeit_wechsel integer, arzt_titel varchar(50),
  arzt_vorname varchar(100), arzt_nachname varchar(100), asa_code varchar(10), weiterbildungseingriff_code varchar(10),
  endocerteingriff_code varchar(10));
CREATE TABLE eprd_op_artikel (id varchar(40) PRIMARY KEY,
  fk_eprd_operation varchar(40) NOT NULL REFERENCES eprd_operation (id) ON DELETE CASCADE, lfdnr integer NOT NULL,
  artikelnr varchar(100), artikeltyp_code varchar(50), hersteller_code varchar(50), bezeichnung varchar(255), charge varchar(100),
  menge numeric NOT NULL, einheit_code varchar(10), seriennr varchar(100));

CREATE TABLE eprd_widerruf (id varchar(40) PRIMARY KEY, fk_erfasser varchar(40) NOT NULL, erstelltam timestamp NOT NULL,
  status integer NOT NULL, geaendertam timestamp, freigegebenam timestamp, gesendetam timestamp, kkpat varchar(20),
  vnrpat varchar(20), gebdatumpat date NOT NULL, geschlecht_code varchar(10), ewreg integer, ewfrueh integer, ewspei integer,
  ewkhaw integer);
CREATE TABLE eprd_selbstauskunft (id integer PRIMARY KEY, fk_erfasser varchar(40) NOT NULL, erstelltam timestamp NOT NULL,
  geaendertam timestamp, freigegebenam timestamp, gesendetam timestamp, namepat varchar(255), vnrpat varchar(20),
  kkpat varchar(20), gebdatumpat date NOT NULL, geschlecht_code varchar(10), auftragsnummer varchar(50), status integer NOT NULL);
CREATE TABLE eprd_gelenkstatus (id integer PRIMARY KEY, fk_erfasser varchar(40) NOT NULL, erstelltam timestamp NOT NULL,
  geaendertam timestamp, abrufam timestamp, namepat varchar(255), vnrpat varchar(20), kkpat varchar(20), gebdatumpat date,
  geschlecht_code varchar(10), gelenk_code varchar(10), seite_code varchar(10), ew_flag integer, status integer);

GRANT ALL ON ALL TABLES IN SCHEMA public TO eprdedit;
GRANT ALL ON ALL SEQUENCES IN SCHEMA public TO eprdedit;
