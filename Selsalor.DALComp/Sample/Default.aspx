<%@ Page Language="C#" %>
<%@ Import Namespace="Selsalor.DALComp.Sample" %>
<html>
<body>
    <h1>Customers</h1>
    <ul>
    <% foreach (Customer customer in Customer.All()) { %>
        <li><%= HttpUtility.HtmlEncode(customer.FullName) %> (<%= HttpUtility.HtmlEncode(customer.City ?? "-") %>)</li>
    <% } %>
    </ul>
</body>
</html>
