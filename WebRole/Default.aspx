<%@ Page Language="C#" Inherits="WebRole._Default" %>
<!DOCTYPE html>
<html>
<head>
    <title>Web role</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>The web role is running.</p>
    </form>
</body>
</html>
