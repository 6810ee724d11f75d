-- Rollen des PostgreSQL-Clusters; backup_role dient dem Installer als Merkmal, dass dieses Skript schon lief.
CREATE ROLE backup_role NOLOGIN;
CREATE ROLE eprdedit LOGIN PASSWORD 'eprdedit';
GRANT backup_role TO eprdedit;
