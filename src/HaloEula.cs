namespace HaloBatch
{
    public static class HaloEula
    {
        /// <summary>
        /// Asks who accepts the EULA and returns {name, organisation, email, phone}, the values
        /// of %EULANAME%, %EULAORG%, %EULAEMAIL% and %EULAPHONE%, or null on Cancel.
        /// </summary>
        public static string[] Popup()
        {
            return new LogOn("EULA Acceptance", new string[] { "Name", "Organisation", "Email", "Phone" },
                new string[] { "", "", "", "" }).Ask();
        }
    }
}
