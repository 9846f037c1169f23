// Stands in for the hMailServer COM API (Application, Domains, Domain, Accounts, Account): a mail store
// on disk. Domains are folders under the store root, accounts are folders under their domain, and the
// account's messages are .eml files named by their id (see Messages.cs).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace hMailServer
{
    public class Application
    {
        /// <summary>
        /// The mail store root: the HMAILSERVER_DATA environment variable, else the appSetting
        /// "hMailServer.DataDirectory", else MailStore beside the program.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("HMAILSERVER_DATA");
                if (string.IsNullOrEmpty(dir)) { dir = ConfigurationManager.AppSettings["hMailServer.DataDirectory"]; }
                if (string.IsNullOrEmpty(dir)) { dir = "MailStore"; }
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir));
            }
        }

        public void Authenticate(string username, string password) { }

        public void Connect()
        {
            Directory.CreateDirectory(DataDirectory);
        }

        public Domains Domains { get { return new Domains(DataDirectory); } }
    }

    public class Domains
    {
        private readonly string _root;

        internal Domains(string root) { _root = root; }

        public int Count { get { return Directory.Exists(_root) ? Directory.GetDirectories(_root).Length : 0; } }

        public Domain Add() { return new Domain(_root, null); }

        public Domain get_ItemByName(string name)
        {
            if (!Directory.Exists(Path.Combine(_root, name))) { throw new ArgumentException("Unknown domain: " + name); }
            return new Domain(_root, name) { Active = true };
        }
    }

    public class Domain
    {
        private readonly string _root;

        internal Domain(string root, string name) { _root = root; Name = name; }

        public string Name { get; set; }
        public bool Active { get; set; }
        public string Postmaster { get; set; }
        internal string Folder { get { return Path.Combine(_root, Name); } }

        public Accounts Accounts { get { return new Accounts(this); } }

        public void Save() { Directory.CreateDirectory(Folder); }

        public override string ToString() { return "Domain " + Name + " (" + Folder + ")"; }
    }

    public class Accounts
    {
        private readonly Domain _domain;

        internal Accounts(Domain domain) { _domain = domain; }

        public int Count { get { return Directory.Exists(_domain.Folder) ? Directory.GetDirectories(_domain.Folder).Length : 0; } }

        public Account Add() { return new Account(_domain); }

        public Account get_ItemByAddress(string address)
        {
            var account = new Account(_domain) { Address = address, Active = true };
            if (!Directory.Exists(account.Folder)) { throw new ArgumentException("Unknown account: " + address); }
            return account;
        }
    }

    public class Account
    {
        private readonly Domain _domain;

        internal Account(Domain domain) { _domain = domain; }

        public string Address { get; set; }
        public bool Active { get; set; }

        /// <summary>The account's folder is named by the local part of its address.</summary>
        internal string Folder { get { return Path.Combine(_domain.Folder, Address.Split('@')[0]); } }

        public Messages Messages { get { return new Messages(Folder); } }

        public void Save() { Directory.CreateDirectory(Folder); }

        public override string ToString() { return "Account " + Address + " (" + Folder + ")"; }
    }
}
