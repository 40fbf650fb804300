<%@ Application Inherits="DisturbanceLibraryWebPortal.Global" Language="C#" %>
