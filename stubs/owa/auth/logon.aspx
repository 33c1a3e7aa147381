<%@ Page Language="C#" %>
<%@ Import Namespace="System.Web" %>
<%-- Stand-in for Exchange's OWA logon page: the parts that the installer's patch looks for. --%>
<!DOCTYPE html>
<html>
<head>
<link rel="stylesheet" href="/owa/auth/15.1.2507/logon.css" />
</head>
<body class="signInBg">
<form action="/owa/auth.owa" method="POST" name="logonForm">
<div><input id="username" name="username" type="text"></div>
<div><input id="password" name="password" type="password" /></div>
<div><input id="showPasswordCheck" type="checkbox" /> Show password
</div>
<div><input type="submit" value="Sign in" />
</div>
</form>
</body>
</html>
