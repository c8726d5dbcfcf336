<%@ Application Language="C#" %>
<script runat="server">
    // The example site plays the host's part: it starts the host stand-in's initialization engine,
    // which runs the add-on's initialization modules.
    protected void Application_Start()
    {
        EPiServer.Framework.Initialization.InitializationEngine.Start();
    }
</script>
