/*
 * Builds the application's entity manager. It registers the customer and user factories on
 * construction, creates the find factory on first use, checks logins against the AppUser table,
 * and translates titles and menus. Translation changes text only when Locale is "de" and the text
 * is in the German table; anything else comes back unchanged. Menu is the plain IMenu the manager
 * hands out: a tree of entries, each holding its own list of children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvalin.Frame;

namespace Example
{
    /// <summary>
    /// The example application's manager: its factories, its users in AppUser, and a small
    /// German translation for the locale "de".
    /// </summary>
    public class ExampleManager : EntityManager
    {
        public CustomerFactory CustomerFactory;
        public AppUserFactory AppUserFactory;
        private FindFactory findFactory;

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "all" and "ALL" both become "Alle".
        /// </summary>
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Customer", "Kunde" }, { "City", "Ort" }, { "Amount", "Betrag" }, { "Visits", "Besuche" },
            { "Birthday", "Geburtstag" }, { "Active", "Aktiv" }, { "Kind", "Art" }, { "Note", "Notiz" },
            { "Private", "Privat" }, { "Business", "Firma" }, { "Edit", "Bearbeiten" }, { "Delete", "Löschen" },
            { "No Action", "Keine Aktion" }, { "Field...", "Feld..." }, { "ALL", "Alle" }, { "Name is required", "Name fehlt" }
        };

        public ExampleManager()
        {
            CustomerFactory = new CustomerFactory(this);
            Factories.Add(CustomerFactory, typeof(Customer));
            AppUserFactory = new AppUserFactory(this);
            Factories.Add(AppUserFactory, typeof(AppUser));
        }

        public override FindFactory FindFactory
        {
            get
            {
                // The find factory is built and registered on the first read; later reads return
                // the same instance.
                if (findFactory == null)
                {
                    findFactory = new ExampleFindFactory(this);
                    Factories.Add(findFactory, typeof(Find));
                }
                return findFactory;
            }
        }

        /// <summary>
        /// The login is known in AppUser and its level is at most the one required.
        /// </summary>
        public override bool AuthenticateUser(AccessLevel accessLevel)
        {
            if (string.IsNullOrEmpty(LoginName)) return false;
            // A null LoginPassword is searched as the empty string rather than as null.
            AppUser user = AppUserFactory.GetItemByPairs(null, "LoginName", LoginName, "Password", LoginPassword ?? "");
            // Lower levels carry more rights. If accessLevel casts to 3, a user of level 1 or 3
            // passes and a user of level 5 fails. A null Level makes the lifted comparison false,
            // so such a user is refused.
            return user != null && user.Level <= (int)accessLevel;
        }

        public override string Translate(string text, string category = null, string nameSpace = null)
        {
            string translated;
            // category and nameSpace play no part here; a null text returns null.
            return Locale == "de" && text != null && German.TryGetValue(text, out translated) ? translated : text;
        }

        public override void Translate(string entityName, EntityFieldList fields)
        {
            // Each title comes from the field's Name, so under Locale "de" a field named City gets
            // the title Ort.
            foreach (EntityField field in fields) field.Title = Translate(field.Name, entityName);
        }

        public override void Translate(string entityName, IMenu menu)
        {
            // Recurses depth first through the tree. Items returns a copied array, but its entries
            // are the live children, so their titles change in place.
            menu.Title = Translate(menu.Title, entityName);
            foreach (IMenu item in menu.Items) Translate(entityName, item);
        }

        public override IMenu CreateMenuEntry(WebEntity entity, string reason)
        {
            // Every call returns a new, empty menu, whatever the entity or reason.
            return new Menu();
        }
    }

    public class Menu : IMenu
    {
        private List<IMenu> items = new List<IMenu>();

        public string Name { get; set; }
        public string Title { get; set; }
        public string Command { get; set; }
        public string Tooltip { get; set; }
        public string TooltipTitle { get; set; }
        public int? Position { get; set; }
        public string MetaData { get; set; }
        public string ImageName { get; set; }
        public string MenuEntityName { get; set; }
        /// <summary>
        /// Reading copies the list into a new array, so replacing elements of that array does not
        /// change the menu; assigning null clears the children.
        /// </summary>
        public IMenu[] Items { get { return items.ToArray(); } set { items = (value ?? new IMenu[0]).ToList(); } }

        public void Add(IMenu menu)
        {
            items.Add(menu);
        }

        public IMenu Add(string name, string function, string imageName)
        {
            // Name and Title start equal; Translate later replaces only Title.
            Menu menu = new Menu { Name = name, Title = name, Command = function, ImageName = imageName };
            items.Add(menu);
            return menu;
        }

        public void AddSeparator()
        {
            // A separator is an entry named "-" with no title or command.
            items.Add(new Menu { Name = "-" });
        }
    }
}
