<%@ Page Language="C#" %>
<%@ Import Namespace="Model" %>
<!DOCTYPE html>
<html>
<head><title>Employees</title></head>
<body>
  <h1>Employees</h1>
  <ul>
  <% foreach (EmployeeInfo emp in BLL.Employee.TheInstance.Select()) { %>
    <li><%= emp.Id %>: <%= Server.HtmlEncode(emp.FirstName + " " + emp.LastName) %></li>
  <% } %>
  </ul>
  <% if (Request.QueryString["id"] != null) { EmployeeInfo one = EmployeeInfoStore.Select(Request.QueryString["id"]); %>
  <p id="selected"><%= one.Id %>: <%= Server.HtmlEncode(one.FirstName + " " + one.LastName) %></p>
  <% } %>
</body>
</html>
