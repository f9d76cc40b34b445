/*
 * Sets up the directory layout the agent uses on the local LDAP server and checks credentials
 * against it. CreateADEnvironment drives the setup. If the DC=vsa partition entry is missing, it
 * creates that entry with CreateDirectoryEntry and then adds the pools and vcenters organizational
 * units beneath it through CreateOU. Any step that reports false becomes a thrown exception, so no
 * later step runs without the earlier one. The existence checks all go through IsLDAPObjectExist,
 * which treats any error as "absent". Calls share nothing but the logger and the fixed paths.
 */
using System;
using System.DirectoryServices;

namespace WelmeTec
{
    class ADManager
    {
        private readonly Logger logger;
        /// <summary>
        /// Binding path of the DC=vsa entry itself. Both OU paths below are children of it, and
        /// CreateOU binds here, so this entry must exist before either OU can be made.
        /// </summary>
        private readonly string distinguishedPath = "LDAP://localhost:389/DC=vsa,DC=Dalredor,DC=int";
        /// <summary>
        /// Parent of DC=vsa; CreateDirectoryEntry binds here so it can add the partition as a
        /// child.
        /// </summary>
        private readonly string adPath = "LDAP://localhost:389/DC=Dalredor,DC=int";
        private readonly string partitionPath = "DC=vsa";
        private readonly string description = "DalredorVSA Directory Entry";
        private readonly string poolsOUPath = "LDAP://localhost:389/OU=pools,DC=vsa,DC=Dalredor,DC=int";
        private readonly string vcentersOUPath = "LDAP://localhost:389/OU=vcenters,DC=vsa,DC=Dalredor,DC=int";
        private readonly string poolsOUName = "OU=pools";
        private readonly string vcentersOUName = "OU=vcenters";

        public ADManager(Logger logger)
        {
            this.logger = logger;
        }

        public bool CreateDirectoryEntry()
        {
            DirectoryEntry entry = null, child = null;
            try
            {
                entry = new DirectoryEntry(adPath);
                // No user name or password is given, so the bind runs under the process's own
                // account with these flags.
                entry.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.FastBind |
                                           AuthenticationTypes.Delegation;
                // Adds DC=vsa as a domainDNS object. Nothing reaches the server until
                // CommitChanges, so a failure while setting the properties below leaves the
                // directory unchanged.
                child = entry.Children.Add(partitionPath, "domainDNS");
                child.Properties["instanceType"].Value = 5;
                child.Properties["description"].Value = description;
                child.CommitChanges();
            }
            catch (Exception e)
            {
                logger.Write("Directory entry creation failed!");
                logger.Write(e.Message);
                return false;
            }
            finally
            {
                // The child is disposed before its parent. Either may still be null if the
                // constructor or Children.Add threw.
                if (child != null)
                {
                    child.Dispose();
                }
                if (entry != null)
                {
                    entry.Dispose();
                }
            }
            return true;
        }

        public bool IsLDAPObjectExist(string path)
        {
            try
            {
                // Any exception from Exists, such as an unreachable server or a rejected bind,
                // returns false. Callers therefore can't tell "missing" from "unreachable", and
                // CreateADEnvironment goes on to attempt creation.
                return DirectoryEntry.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Binds to DC=vsa with these credentials. Any exception counts as "not authorized", so an
        /// unreachable server looks the same as a wrong password.
        /// </summary>
        public bool IsUserAuthorized(string user, string password)
        {
            try
            {
                using (var entry = new DirectoryEntry(distinguishedPath, user, password))
                {
                    // Constructing a DirectoryEntry doesn't contact the server; RefreshCache
                    // forces the bind, so bad credentials throw here.
                    entry.RefreshCache();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds an organizational unit, given a relative name such as "OU=pools", directly under
        /// DC=vsa with one description value. It logs and returns false if either the bind or the
        /// create fails; an OU that already exists makes CommitChanges throw, which also gives
        /// false.
        /// </summary>
        public bool CreateOU(string name, string description)
        {
            DirectoryEntry dir = null, ou = null;
            try
            {
                dir = new DirectoryEntry(distinguishedPath);
                // Forces the bind up front so a bind failure is logged separately from a create
                // failure.
                dir.RefreshCache();
            }
            catch (Exception e)
            {
                logger.Write("CreateDalredorOU Error:   Bind failed.");
                logger.Write("         {0}", e.Message);
                if (dir != null)
                {
                    dir.Dispose();
                }
                return false;
            }
            try
            {
                ou = dir.Children.Add(name, "OrganizationalUnit");
                ou.Properties["description"].Add(description);
                ou.CommitChanges();
            }
            catch (Exception e)
            {
                logger.Write("CreateDalredorOU Error:   Create failed.");
                logger.Write("         {0}", e.Message);
                return false;
            }
            finally
            {
                if (ou != null)
                {
                    ou.Dispose();
                }
                // dir is non-null here, because the first try returns early on any bind failure.
                dir.Dispose();
            }
            return true;
        }

        public void CreateADEnvironment()
        {
            // Only the partition entry is checked; when it exists, the two OUs are neither checked
            // nor created.
            if (!IsDirectoryEntryExist())
            {
                logger.Write("Directory entry not exist");
                logger.Write("Creating new directory entry....");
                if (CreateDirectoryEntry())
                {
                    logger.Write("Dalredor Directory entry created..");
                }
                else
                {
                    throw new Exception("Can't create Dalredor Directory Entry");
                }
                logger.Write("");
                logger.Write("Creating new pools OU....");
                // The OUs are created under DC=vsa, so they must follow the partition entry. A
                // false from any step throws and stops the sequence, and whatever the earlier
                // steps created stays in place.
                if (CreatePoolsOU("DalredorVSA Desktop Pools"))
                {
                    logger.Write("Pools OU created..");
                }
                else
                {
                    throw new Exception("Can't create Desktop Pools OU");
                }
                logger.Write("");
                logger.Write("Creating new vCenters OU....");
                if (CreateVCentersOU("DalredorVSA vCenters"))
                {
                    logger.Write("vCenters OU created..");
                }
                else
                {
                    throw new Exception("Can't create vCenters OU");
                }
                logger.Write("");
            }
            else
            {
                logger.Write("Directory entry exist..");
            }
        }

        public bool IsDirectoryEntryExist()
        {
            return IsLDAPObjectExist(distinguishedPath);
        }

        public bool IsPoolsOUExist()
        {
            return IsLDAPObjectExist(poolsOUPath);
        }

        public bool IsVCentersOUExist()
        {
            return IsLDAPObjectExist(vcentersOUPath);
        }

        public bool CreatePoolsOU(string description)
        {
            return CreateOU(poolsOUName, description);
        }

        public bool CreateVCentersOU(string description)
        {
            return CreateOU(vcentersOUName, description);
        }
    }
}
