/*
 * Keeps server, port, database, user and password, and opens a new Npgsql connection from them on
 * each Open call. The connection string is built by plain concatenation. The returned connection
 * is already open, and the caller owns it and must close or dispose it.
 */
using System;
using Npgsql;

namespace EprdEditDBRepository.Models
{
    public class PostgreSQLHandler
    {
        public String Server { get; set; }
        public String Port { get; set; }
        public String Database { get; set; }
        public String User { get; set; }
        public String Pwd { get; set; }

        public PostgreSQLHandler(String server, String port, String database, String user, String pwd)
        {
            this.Server = server;
            this.Port = port;
            this.Database = database;
            this.User = user;
            this.Pwd = pwd;
        }

        public NpgsqlConnection Open()
        {
            NpgsqlConnection c = new NpgsqlConnection("Server=" + this.Server + ";Port=" + this.Port + ";Database=" + this.Database + ";User Id=" + this.User + ";Password = " + this.Pwd + "");
            c.Open();

            return c;

        }


    }
}
