/*
 * Implements WCF user-name authentication by checking each user name and password against an
 * EntityManager of the type given at construction, which must grant at least AccessLevel.User.
 */
using System;
using System.IdentityModel.Selectors;
using System.Web;

namespace Zalvalin.Frame
{
    /// <summary>
    /// Authentifizierung DatabaseTables - UserName und Password - implementiert WCF-Authentification
    /// </summary>
    public abstract class EntityUserNamePasswordValidator : UserNamePasswordValidator
    {
        private Type EntityManagerType;
        private Type ServiceInterfaceType;

        public EntityUserNamePasswordValidator(Type entityManagerType, Type serviceInterfaceType)
        {
            EntityManagerType = entityManagerType;
            ServiceInterfaceType = serviceInterfaceType;
        }


        public override void Validate(string userName, string password)
        {
            // Only the user name is tested for emptiness, so an empty password still reaches
            // AuthenticateUser.
            if (string.IsNullOrEmpty(userName))
            {
                throw new HttpException("User and password are requird");
            }
            // A fresh manager is created on each call and disposed when the block ends, also when
            // the rejection is thrown.
            using (EntityManager manager = (EntityManager)Activator.CreateInstance(EntityManagerType))
            {
                manager.LoginName = userName;
                manager.LoginPassword = password;
                if (!manager.AuthenticateUser(AccessLevel.User))
                {
                    throw new HttpException("Unknown user/password combination");
                }
            }

        }
    }
}
