/*
 * Reads the integration's access token and base URL from the System_Params table when an Init is
 * constructed, decrypting the token with CCrypto, and exposes both as read-only properties.
 * Failures while querying are caught and reported through Error and ErrorMessage instead of being
 * thrown, so callers check Error before using Token or BaseUrl.
 */
using System;
using System.Data.SqlClient;
using Asi.iBO;

namespace Drarator.FlexibleFormz.Integrations.Canvas
{
    public class Init
    {
        private bool _error = false;
        public bool Error { get { return _error; } }

        private string _token;
        public string Token { get { return _token; } }

        private string _url;
        public string BaseUrl { get { return _url; } }

        private string _errorMessage;
        public string ErrorMessage { get { return _errorMessage; } }

        public Init()
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                // Open sits outside the try, so a connection failure goes to the caller as an
                // exception rather than setting Error.
                conn.Open();
                try
                {
                    if (string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_url))
                    {
                        CCrypto crypt = new CCrypto();
                        SqlCommand cmd = new SqlCommand("select LongValue from System_Params where ParameterName like 'Beltalia.WebToolz.Canvas.Settings.Token'", conn);
                        // If no row matches, ExecuteScalar returns null and ToString throws, which
                        // lands in the catch; a token read before a failing URL query stays set.
                        _token = crypt.Decrypt(cmd.ExecuteScalar().ToString());
                        cmd = new SqlCommand("select LongValue from System_Params where ParameterName like 'Beltalia.WebToolz.Canvas.Settings.Url'", conn);
                        _url = cmd.ExecuteScalar().ToString();
                    }
                }
                catch (Exception)
                {
                    _error = true;
                    _errorMessage = "No Canvas settings found.";
                }
            }
        }
    }
}
