// Setup page of the GarneVio listings provider: country, postal code and a lineup that the
// provider finds, saved as the listings provider's settings through the server's dashboard API.
// The dashboard opens the page with the provider's type and, for a saved provider, its id.
(function () {
    'use strict';

    var params = new URLSearchParams(window.location.search);
    var providerType = params.get('type');
    var providerId = params.get('id');

    function page() {
        return document.querySelector('#garnevioPage');
    }

    function fillSelect(select, items, selected) {
        select.innerHTML = items.map(function (item) {
            return '<option value="' + item.Id + '">' + item.Name + '</option>';
        }).join('');
        if (selected) {
            select.value = selected;
        }
    }

    function loadCountries(info) {
        return ApiClient.getJSON(ApiClient.getUrl('LiveTv/ListingProviders/Countries', { Type: providerType })).then(function (countries) {
            fillSelect(page().querySelector('#selectCountry'), countries.map(function (c) {
                return { Id: c, Name: c };
            }), info.Country);
        });
    }

    function findLineups(info) {
        var country = page().querySelector('#selectCountry').value;
        var postalCode = page().querySelector('#txtPostalCode').value;
        var message = page().querySelector('.lineupMessage');

        return ApiClient.getJSON(ApiClient.getUrl('LiveTv/ListingProviders/Lineups', {
            Id: providerId,
            Type: providerType,
            Country: country,
            Location: postalCode
        })).then(function (lineups) {
            fillSelect(page().querySelector('#selectLineup'), lineups, info.ListingsId);
            message.textContent = lineups.length ? '' : Globalize.translate('MessageNoLineups');
        }, function () {
            message.textContent = Globalize.translate('MessageLineupsFailed');
        });
    }

    function save(info) {
        info.Type = providerType;
        info.Country = page().querySelector('#selectCountry').value;
        info.ZipCode = page().querySelector('#txtPostalCode').value;
        info.ListingsId = page().querySelector('#selectLineup').value;

        return ApiClient.ajax({
            type: 'POST',
            url: ApiClient.getUrl('LiveTv/ListingProviders', { ValidateListings: true }),
            data: JSON.stringify(info),
            contentType: 'application/json'
        }).then(function () {
            Dashboard.navigate('livetvstatus.html');
        }, function () {
            Dashboard.alert(Globalize.translate('MessageSaveFailed'));
        });
    }

    function loadInfo() {
        if (!providerId) {
            return Promise.resolve({});
        }
        return ApiClient.getNamedConfiguration('livetv').then(function (config) {
            return config.ListingProviders.filter(function (p) {
                return p.Id === providerId;
            })[0] || {};
        });
    }

    document.addEventListener('DOMContentLoaded', function () {
        loadInfo().then(function (info) {
            page().querySelector('#txtPostalCode').value = info.ZipCode || '';
            loadCountries(info).then(function () {
                if (info.ZipCode) {
                    findLineups(info);
                }
            });

            page().querySelector('.btnFindLineups').addEventListener('click', function () {
                findLineups(info);
            });

            page().querySelector('.garnevioForm').addEventListener('submit', function (e) {
                e.preventDefault();
                save(info);
            });
        });
    });
})();
