<%@ WebHandler Language="C#" Class="PayHandler" %>
