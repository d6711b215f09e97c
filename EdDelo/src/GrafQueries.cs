using System;
using System.Collections.Generic;
using System.Net;

namespace EdDelo
{
    /// <summary>
    /// Запрос GraphQL к серверу СЭД (тело POST-запроса)
    /// </summary>
    public sealed class QueryContainer
    {
        public QueryContainer(string query)
        {
            this.query = query;
        }

        public string query { get; }
    }

    /// <summary>
    /// Ответ сервера СЭД на запрос
    /// </summary>
    public sealed class QueryExecutionResponse
    {
        public QueryExecutionResponse(HttpStatusCode statusCode, string content, long elapsedMilliseconds)
        {
            StatusCode = statusCode;
            Content = content;
            ElapsedMilliseconds = elapsedMilliseconds;
        }

        public HttpStatusCode StatusCode { get; }

        /// <summary>JSON ответа</summary>
        public string Content { get; }

        public long ElapsedMilliseconds { get; }
    }

    /// <summary>
    /// Ошибки в ответе GraphQL
    /// </summary>
    public sealed class ResponseGQ
    {
        public List<ErrorGQ> Errors { get; set; }
    }

    public sealed class ErrorGQ
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Внутренняя ошибка сервера СЭД (запрос повторяется один раз)
    /// </summary>
    public sealed class InternalServerErrorException : Exception
    {
        public InternalServerErrorException(string message) : base(message)
        {
        }
    }
}
