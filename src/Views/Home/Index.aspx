<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<!DOCTYPE html>
<html>
<head>
    <title>Disturbance Library</title>
</head>
<body>
    <h1>Disturbance Library</h1>
    <p>Power-quality data files (PQDS) to browse and download under the data licence.</p>
</body>
</html>
