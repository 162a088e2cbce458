global using MediatR;
global using CYVITIX.Service.Datastore.Postgres.DomainModels;
global using CYVITIX.Service.Datastore.Postgres.Repositories;
global using cyvitix.services.core.Enum.V1;
global using cyvitix.services.core.Models;
global using cyvitix.services.core.Models.Context;
global using cyvitix.services.core.Models.Responses.Base;
global using cyvitix.services.core.Services;
