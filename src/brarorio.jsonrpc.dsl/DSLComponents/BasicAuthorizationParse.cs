using System;
using System.Text;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    class BasicAuthorizationParse
    {
        /// <summary>
        /// Создаёт экземпляр разборщика строки поля авторизации заголовка HTTP-запроса. Строка авторизации должна иметь формат Basic с закодированной в Base64 парой "username:password".
        /// </summary>
        /// <param name="authorizationHeader">Строка поля авторизации заголовка HTTP-запроса.</param>
        public BasicAuthorizationParse(string authorizationHeader)
        {
            int iStartOffset = authorizationHeader.IndexOf(' ') + 1;
            string sBase64Token = authorizationHeader.Substring(iStartOffset);

            string sCredentialsPair = Encoding.UTF8.GetString(Convert.FromBase64String(sBase64Token));

            string[] credentials = sCredentialsPair.Split(new char[] { ':' }, 2);
            username = credentials[0];
            password = credentials[1];
        }

        /// <summary>
        /// Выделенное разборщиком имя пользователя.
        /// </summary>
        public string username
        {
            get;
        }

        /// <summary>
        /// Выделенный разборщиком пароль.
        /// </summary>
        public string password
        {
            get;
        }
    }
}
