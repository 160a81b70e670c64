/*
 * Holds login-screen preferences: whether "remember session" starts checked, whether that choice
 * has been set yet, the file's schema version and the last email offered for sign-in.
 */
namespace GalsaTra
{
    public class AuthPrefs
    {
        /// <summary>
        /// WRK-5209 — preferenza di persistenza della sessione.
        ///   true  → al login successivo il flag "Ricorda sessione" nasce spuntato.
        ///   false → nasce non spuntato.
        /// Semantica: SOLO preselezione della UI al login.
        /// </summary>
        public bool RememberMeDefault;

        /// true dopo il primo login riuscito: distingue "preferenza non ancora
        /// stabilita" (→ nessuna preselezione) da "l'utente non ha mai spuntato nulla".
        public bool HasRememberMeDefault;

        /// Versione schema del file.
        public int SchemaVersion = 1;

        /// Ultima email usata al login, solo per UI ("Accedi come ...").
        public string LastLoginEmail = "";
    }
}
