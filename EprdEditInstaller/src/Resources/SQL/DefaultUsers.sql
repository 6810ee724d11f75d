-- Standard-Administrator (Benutzer admin, Passwort admin; gesalzener MD5-Hash wie CipherFunctions.ComputeSaltedMD5Hash)
INSERT INTO erfasser (id, name, benutzer, passwort, gesperrt)
  VALUES ('00000000-0000-0000-0000-000000000001', 'Administrator', 'admin', '91953d3b148f6db56404a0d0e81ce3ba', 0);
INSERT INTO erfasser_rolle (id, fk_erfasser, erfasser_rolle_code)
  VALUES ('00000000-0000-0000-0000-000000000002', '00000000-0000-0000-0000-000000000001', '1');
