<%@ WebHandler Language="C#" Class="GetOrderHandler" %>
